namespace Mivalix.RuntimeData
{
    /// <summary>
    /// A named property of a scene object.
    /// </summary>
    public class UniProperty
    {
        public string name;
    }
}
