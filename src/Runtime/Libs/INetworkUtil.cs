/*
 * Declares multiplayer networking. It covers connecting, and creating, joining and leaving rooms
 * by name. Lobbies are bound to a script with an id, a player limit and an auto-start flag. It
 * also covers networked objects, ownership, and room and player info held as string key and value
 * pairs. Sync scripts are attached to and removed from another script instance. Connect and
 * Disconnect come as a pair, as do PauseMessaging and ResumeMessaging.
 */
namespace Mivalix.Runtime.Libs
{
    public interface INetworkUtil
    {
        void AddNetworkGame(AssemblyInstance script);
        void Connect();
        void Disconnect();
        /// <summary>
        /// CreateRoom and CreateOrJoinRoom share the same open, visible and maxPlayers arguments.
        /// JoinRoom takes only a name, and JoinRandomRoom takes mode and map strings and a player
        /// limit.
        /// </summary>
        void CreateRoom(string name, bool open, bool visible, int maxPlayers);
        void JoinRoom(string name);
        void CreateOrJoinRoom(string name, bool open, bool visible, int maxPlayers);
        void LeaveRoom();
        void AddNetworkObject(AssemblyInstance script);
        void Destroy(AssemblyInstance script);
        bool AmIMaster();
        bool IsMine(AssemblyInstance script);
        void AddNetworkLobby(AssemblyInstance script, int id, int maxPlayers, bool autoStart);
        /// <summary>
        /// JoinLobby and LeaveLobby return a bool, unlike JoinRoom and LeaveRoom.
        /// </summary>
        bool JoinLobby(AssemblyInstance script);
        bool LeaveLobby(AssemblyInstance script);
        void StartGame(AssemblyInstance script);
        void DestroyPlayerObjects(AssemblyInstance script);
        bool IsConnected();
        void AddSyncScript(AssemblyInstance script, AssemblyInstance syncScript);
        void RemoveSyncScript(AssemblyInstance script, AssemblyInstance syncScript);
        void SetName(string name);
        void PauseMessaging();
        void ResumeMessaging();
        float GetServerTimeSpan();
        void AskLobbyInfo(AssemblyInstance script);
        RuntimeData.UniList GetRoomPlayers(AssemblyInstance script);
        int GetPlayerId(AssemblyInstance script);
        string GetPlayerName(AssemblyInstance script);
        void JoinRandomRoom(string mode, string map, int maxPlayers);
        /// <summary>
        /// Player info is read as a UniDictionary and written one string key and value at a time;
        /// room info works the same way but without a player id.
        /// </summary>
        RuntimeData.UniDictionary GetPlayerInfo(AssemblyInstance script, int playerId);
        void SetPlayerInfo(AssemblyInstance script, int playerId, string key, string value);
        void SetRoomInfo(AssemblyInstance script, string key, string value);
        RuntimeData.UniDictionary GetRoomInfo(AssemblyInstance script);
        /// <summary>
        /// RequestOwnership takes only the script, while TransferOwnership also names the receiving
        /// player by int id.
        /// </summary>
        void RequestOwnership(AssemblyInstance script);
        void TransferOwnership(AssemblyInstance script, int playerId);
    }
}
