namespace Mivalix.RuntimeData
{
    /// <summary>
    /// An object placed in a scene; data carries its asset data, name included.
    /// </summary>
    public class UniObject
    {
        public UniAssetData data;
    }
}
