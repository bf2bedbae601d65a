/*
 * Declares health and destruction for script instances added with a string id.
 * GetDamageableStateSnapshot returns a string that ApplyDamageableStateSnapshot takes back, and
 * neither takes an instance.
 */
namespace Mivalix.Runtime.Libs
{
    public interface IDamageableUtil
    {
        void AddDamageable(AssemblyInstance script, string id);
        void SetDamageableStats(AssemblyInstance script, float maxHealth, int restoreSeconds);
        /// <summary>
        /// Returns a float and takes the attacker's script instance as well as the amount.
        /// </summary>
        float ApplyDamage(AssemblyInstance script, float amount, AssemblyInstance attackerScript);
        void DestroyTarget(AssemblyInstance script);
        void ResetDamageable(AssemblyInstance script);
        float GetHealth(AssemblyInstance script);
        bool IsDestroyed(AssemblyInstance script);
        string GetDamageableStateSnapshot();
        void ApplyDamageableStateSnapshot(string snapshot);
        void SetDamageTickWindow(AssemblyInstance script, float seconds);
    }
}
