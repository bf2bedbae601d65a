/*
 * Lists asset kinds with implicit values counted from zero, so Scene is 0, Folder is 1 and Text is
 * 20. Inserting or reordering members changes the numbers of all members after that point.
 */
namespace Mivalix.RuntimeData
{
    /// <summary>
    /// 通用资产类型枚举
    /// </summary>
    public enum UniAssetType
    {
        Scene,
        Folder,
        UniPack,
        UniObject,
        Texture,
        Script,
        UniBundle,
        BlockSet,
        VoxelAtlas,
        Character,
        VoxelMap,
        VoxelModel,
        Terrain,
        Motion,
        Audio,
        NotUsed,
        Road,
        UI,
        IconSet,
        Particle,
        Text
    }
}
