/*
 * Declares reads of the player's id, name, avatar, outfit and int gender, ways to apply outfits to
 * a character, inventory access, metrics, game and quest events, and profile photos.
 */
namespace Mivalix.Runtime.Libs
{
    public interface IPlayerUtil
    {
        string GetID();
        string GetName();
        string GetAvatar();
        string GetOutfit();
        int GetGender();
        /// <summary>
        /// ApplyPlayerOutfit and ApplyOutfit take a callback script and a method name string,
        /// whereas ApplyOutfitModel and ApplyOutfitAsset take no callback.
        /// </summary>
        void ApplyPlayerOutfit(AssemblyInstance character, AssemblyInstance callbackScript, string callbackMethod);
        void ApplyOutfit(AssemblyInstance character, string outfit, AssemblyInstance callbackScript, string callbackMethod);
        void ApplyOutfitModel(AssemblyInstance character, AssemblyInstance outfit);
        void ApplyOutfitAsset(AssemblyInstance character, RuntimeData.UniAsset source);
        void AddGameStartMetric();
        /// <summary>
        /// GetInventory and SetInventory take a callback method name on the given script and return
        /// nothing, so the inventory is not a return value.
        /// </summary>
        void GetInventory(AssemblyInstance script, string callbackMethod);
        void SetInventory(AssemblyInstance script, string callbackMethod, RuntimeData.UniDictionary inventory);
        void TriggerGameEvent(int gameEvent);
        void TriggerQuestEvent(string eventId, float value);
        void SetProfilePhoto(int panelId, string elementName, string playerId, int photoVersion);
    }
}
