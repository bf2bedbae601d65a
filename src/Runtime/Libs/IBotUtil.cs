/*
 * Declares the bot control surface. Four Add…Controller variants each take a bot instance. Most
 * other members take the same kind of instance to give orders (move, follow, chase, flee, patrol,
 * take cover), read state (target, path, velocity, health, inventory) or tune the bot. Only
 * EmitSound, SetAllPaused, SetThinkBudget and GetBotCount take no bot at all. States, patrol
 * modes, move modes and weapon classes are all passed as plain ints.
 */
using Mivalix.RuntimeData;
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    public interface IBotUtil
    {
        void AddBotController(AssemblyInstance bot);
        void AddEnemyBotController(AssemblyInstance bot);
        void AddCompanionBotController(AssemblyInstance bot);
        void AddVehicleBotController(AssemblyInstance bot);
        void UpdateBotDimensions(AssemblyInstance bot);
        /// <summary>
        /// MoveTo and MoveToObject return a bool, while Follow, Chase and Wander return nothing, so
        /// only the first two report an outcome to the caller.
        /// </summary>
        bool MoveTo(AssemblyInstance bot, Vector3 position);
        bool MoveToObject(AssemblyInstance bot, AssemblyInstance target, float stopDistance);
        void Follow(AssemblyInstance bot, AssemblyInstance target, float distance);
        void Chase(AssemblyInstance bot, AssemblyInstance target);
        void Attack(AssemblyInstance bot, AssemblyInstance target);
        void Flee(AssemblyInstance bot, Vector3 from, float duration);
        void FleeFromObject(AssemblyInstance bot, AssemblyInstance threat, float duration);
        void Wander(AssemblyInstance bot, float radius);
        /// <summary>
        /// Patrol takes an explicit UniList of waypoints, while PatrolByTag takes a tag string
        /// instead; both take the same int patrolMode.
        /// </summary>
        void Patrol(AssemblyInstance bot, UniList waypoints, int patrolMode);
        void PatrolByTag(AssemblyInstance bot, string tag, int patrolMode);
        void LookAt(AssemblyInstance bot, AssemblyInstance target);
        void LookAtPosition(AssemblyInstance bot, Vector3 position);
        void Stop(AssemblyInstance bot);
        void SetState(AssemblyInstance bot, int state);
        void Warp(AssemblyInstance bot, Vector3 position);
        void Damage(AssemblyInstance bot, float amount, AssemblyInstance source);
        void EmitSound(Vector3 position, float loudness);
        void SetTarget(AssemblyInstance bot, AssemblyInstance target);
        void ClearTarget(AssemblyInstance bot);
        void AddTargetObject(AssemblyInstance bot, AssemblyInstance target);
        void RemoveTargetObject(AssemblyInstance bot, AssemblyInstance target);
        void SetTargetsTag(AssemblyInstance bot, string tag);
        /// <summary>
        /// GetState returns the same int kind that SetState takes.
        /// </summary>
        int GetState(AssemblyInstance bot);
        /// <summary>
        /// GetTarget returns the instance and HasTarget a flag. GetTargetPosition and
        /// GetLastKnownPosition are separate reads, so the last known position can be read apart
        /// from the current one.
        /// </summary>
        AssemblyInstance GetTarget(AssemblyInstance bot);
        bool HasTarget(AssemblyInstance bot);
        Vector3 GetTargetPosition(AssemblyInstance bot);
        Vector3 GetLastKnownPosition(AssemblyInstance bot);
        float DistanceToTarget(AssemblyInstance bot);
        bool HasPath(AssemblyInstance bot);
        float GetRemainingDistance(AssemblyInstance bot);
        Vector3 GetVelocity(AssemblyInstance bot);
        float GetSpeed(AssemblyInstance bot);
        bool IsOnNavmesh(AssemblyInstance bot);
        Vector3 RandomNavmeshPoint(AssemblyInstance bot, float radius);
        void SetMoveMode(AssemblyInstance bot, int mode);
        void SetSpeedMultiplier(AssemblyInstance bot, float multiplier);
        void SetPaused(AssemblyInstance bot, bool paused);
        void SetAllPaused(bool paused);
        /// <summary>
        /// SetThinkBudget takes a count of thinks per frame and names no bot.
        /// </summary>
        void SetThinkBudget(int thinksPerFrame);
        int GetBotCount();
        float GetThrottle(AssemblyInstance bot);
        float GetSteer(AssemblyInstance bot);
        // Companion commands
        void CompanionStay(AssemblyInstance bot);
        void CompanionCome(AssemblyInstance bot);
        void CompanionSetOwner(AssemblyInstance bot, AssemblyInstance owner);
        // Movement
        void Jump(AssemblyInstance bot);
        bool TakeCover(AssemblyInstance bot, AssemblyInstance threat);
        bool TakeCoverFromPoint(AssemblyInstance bot, Vector3 threat);
        /// <summary>
        /// FindCoverPoint takes a threat position and a search radius and returns only a Vector3,
        /// whereas TakeCover and TakeCoverFromPoint return a bool.
        /// </summary>
        Vector3 FindCoverPoint(AssemblyInstance bot, Vector3 threat, float searchRadius);
        /// <summary>
        /// EnterVehicle and BoardMachine each return a bool and have a matching exit and check
        /// pair: ExitVehicle with IsDriving, and ExitMachine with IsRiding.
        /// </summary>
        bool EnterVehicle(AssemblyInstance bot, AssemblyInstance vehicle);
        void ExitVehicle(AssemblyInstance bot);
        bool IsDriving(AssemblyInstance bot);
        // Inventory
        bool AddItem(AssemblyInstance bot, string itemName, int count);
        bool RemoveItem(AssemblyInstance bot, string itemName, int count);
        int GetItemCount(AssemblyInstance bot, string itemName);
        int GetInventorySize(AssemblyInstance bot);
        string GetItemNameAt(AssemblyInstance bot, int index);
        bool Collect(AssemblyInstance bot, AssemblyInstance target);
        /// <summary>
        /// CollectNearby returns an int count rather than the bool that Collect returns.
        /// </summary>
        int CollectNearby(AssemblyInstance bot, float radius);
        bool DropItem(AssemblyInstance bot, string itemName, int count);
        bool UseItem(AssemblyInstance bot, string itemName);
        bool UseItemOn(AssemblyInstance bot, string itemName, AssemblyInstance target);
        // Equipment
        void EquipWeapon(AssemblyInstance bot, string weaponName, int weaponClass, float damage, float range, float attackInterval, float projectileSpeed, float splashRadius, int ammo, string ammoItem);
        void UnequipWeapon(AssemblyInstance bot);
        string GetWeaponName(AssemblyInstance bot);
        int GetAmmo(AssemblyInstance bot);
        // Health
        float GetHealth(AssemblyInstance bot);
        void SetHealth(AssemblyInstance bot, float value);
        void Heal(AssemblyInstance bot, float amount);
        void Revive(AssemblyInstance bot, float health);
        // Machines
        bool BoardMachine(AssemblyInstance bot, AssemblyInstance machine);
        void ExitMachine(AssemblyInstance bot);
        bool IsRiding(AssemblyInstance bot);
        // Social
        void SignalTeam(AssemblyInstance bot, string signal, float radius);
        void CallForHelp(AssemblyInstance bot, AssemblyInstance threat);
        // Perception
        bool IsInSight(AssemblyInstance bot, AssemblyInstance target);
    }
}
