namespace Mivalix.RuntimeData
{
    /// <summary>
    /// One item of the project tree; parent is the folder item holding it, null at the top.
    /// </summary>
    public class ProjectItem
    {
        public UniAssetData assetData;
        public ProjectItem parent;

        /// <summary>The item's name behind its folders' names, "Folder/Sub/Name".</summary>
        public string FullPathName => parent == null ? assetData?.name : parent.FullPathName + "/" + assetData?.name;
    }

    /// <summary>
    /// The asset data of a project item or scene object.
    /// </summary>
    public class UniAssetData
    {
        public string name;
    }
}
