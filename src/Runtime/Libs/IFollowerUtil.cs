/*
 * Declares followers tied to leaders. Each follower is a pet script instance given a leader by
 * SetFollowerLeader. Per-leader calls such as SetFormation, SendFollowersToTarget, RecallFollowers
 * and GetFollowerCount take the owner script. SetMaxFollowersPerLeader takes only a count and no
 * instance.
 */
namespace Mivalix.Runtime.Libs
{
    public interface IFollowerUtil
    {
        void AddFollower(AssemblyInstance script);
        void SetFollowerLeader(AssemblyInstance petScript, AssemblyInstance ownerScript);
        void SetFollowerStats(AssemblyInstance petScript, float moveSpeed, float attackRange, float attackInterval);
        void SetFollowerMotion(AssemblyInstance petScript, float hoverHeight, float bobAmplitude, float bobFrequency);
        void SetFollowerSimulated(AssemblyInstance petScript, bool isSimulating);
        void SetFormation(AssemblyInstance ownerScript, int shape, float radius, float spacing);
        void SendFollowersToTarget(AssemblyInstance ownerScript, AssemblyInstance targetScript);
        void SendFollowerToTarget(AssemblyInstance petScript, AssemblyInstance targetScript);
        void RecallFollowers(AssemblyInstance ownerScript);
        int GetFollowerCount(AssemblyInstance ownerScript);
        void SetMaxFollowersPerLeader(int count);
    }
}
