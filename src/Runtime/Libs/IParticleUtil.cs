/*
 * Declares particle systems, plain or procedural, added to a script instance, with start, stop and
 * pause, bursts by count, and emission rates over time and over distance as ints.
 */
namespace Mivalix.Runtime.Libs
{
    public interface IParticleUtil
    {
        void AddParticleSystem(AssemblyInstance script);
        void AddProceduralParticleSystem(AssemblyInstance script);
        void Start(AssemblyInstance script);
        void Stop(AssemblyInstance script);
        void Pause(AssemblyInstance script);
        void Emit(AssemblyInstance script, int number);
        void SetEmissionRateOverTime(AssemblyInstance script, int value);
        void SetEmissionRateOverDistance(AssemblyInstance script, int value);
    }
}
