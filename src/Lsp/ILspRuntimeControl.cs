namespace Mivalix.Lsp
{
    /// <summary>Controles de execução da cena de teste (Run/Stop/Pause/Compile).</summary>
    public interface ILspRuntimeControl
    {
        /// <summary>
        /// Each control returns a string status rather than throwing.
        /// </summary>
        string Run();
        string Stop();
        string Pause();
        string Compile();
    }
}
