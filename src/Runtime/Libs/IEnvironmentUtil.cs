/*
 * Declares control of the environment. Four Add… members take a script instance, and four groups
 * of setters follow them: time of day, sun, moon, sky and fog; weather, wind and thunder; screen
 * fades, tints and grading; and ambience sound. Apart from the four Add… members, no member takes
 * an instance, so the setters name no target object. Time of day is given in hours, day length in
 * minutes, and fades and transitions in seconds.
 */
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    public interface IEnvironmentUtil
    {
        void AddEnvironment(AssemblyInstance script);
        void AddWeather(AssemblyInstance script);
        void AddScreenEffects(AssemblyInstance script);
        void AddAmbience(AssemblyInstance script);

        /// <summary>
        /// SetTimeOfDay and GetTimeOfDay share hours as their unit, SetTimePreset picks a preset by
        /// int, and SetDayLength is in minutes.
        /// </summary>
        void SetTimeOfDay(float hours);
        float GetTimeOfDay();
        void SetTimePreset(int preset);
        void SetDayLength(float minutes);
        void SetSunAzimuth(float degrees);
        void SetSunColor(Color color);
        void SetSunIntensity(float intensity);
        void SetSunSize(float size);
        void SetMoonColor(Color color);
        void SetMoonIntensity(float intensity);
        void SetMoonSize(float size);
        void SetMoonPhase(float phase);
        void SetStars(float intensity);
        void SetCloudiness(float amount);
        void SetCloudColor(Color color);
        void SetSkyEffect(int effect);
        void SetSkyEffectColors(Color colorA, Color colorB);
        void SetSkyEffectAmount(float amount);
        /// <summary>
        /// Takes top, horizon and ground colors, the same three-band split that SetAmbientColors
        /// uses as sky, equator and ground.
        /// </summary>
        void SetSkyColors(Color top, Color horizon, Color ground);
        void SetAutoSky(bool enabled);
        void SetSkyExposure(float exposure);
        void SetSunLight(bool enabled);
        void SetShadowStrength(float strength);
        void SetAmbientColors(Color sky, Color equator, Color ground);
        void SetAmbientIntensity(float intensity);
        void SetFog(bool enabled);
        void SetFogDensity(float density);
        void SetFogColor(Color color);
        void SetAutoFog(bool enabled);

        /// <summary>
        /// SetWeather takes a type and an intensity. SetWeatherTransition takes the same two plus a
        /// duration in seconds, and GetWeather returns the int type.
        /// </summary>
        void SetWeather(int weatherType, float intensity);
        void SetWeatherTransition(int weatherType, float intensity, float seconds);
        int GetWeather();
        /// <summary>
        /// SetWind sets strength and direction together, whereas SetWindStrength changes only the
        /// strength.
        /// </summary>
        void SetWind(float strength, Vector3 direction);
        void SetWindStrength(float strength);
        void LightningStrike();
        /// <summary>
        /// SetAutoThunder pairs its enable flag with an interval, while LightningStrike takes no
        /// arguments.
        /// </summary>
        void SetAutoThunder(bool enabled, float interval);
        void SetVolumetricFog(float amount, float height, Color color);

        /// <summary>
        /// The flash, fade, blackout and whiteout effects take float durations, while
        /// SetScreenTint, SetVignette and the grading setters take none.
        /// </summary>
        void FlashScreen(Color color, float duration);
        void SetScreenTint(Color color);
        void FadeToBlack(float duration);
        void FadeFromBlack(float duration);
        void Blackout(float duration);
        void Whiteout(float duration);
        void ClearScreenFade(float duration);
        void SetVignette(float intensity, float softness, Color color);
        void SetSaturation(float saturation);
        void SetContrast(float contrast);
        void SetBrightness(float brightness);

        /// <summary>
        /// PlayAmbience and StopAmbience take fade times in seconds, while SetAmbienceVolume takes
        /// none. PlayEnvironmentSound names its sound by string rather than by an int type.
        /// </summary>
        void PlayAmbience(int ambienceType, float volume, float fadeSeconds);
        void StopAmbience(float fadeSeconds);
        void SetAmbienceVolume(float volume);
        void PlayEnvironmentSound(string soundName, float volume);
        void SetAutoAmbience(bool enabled);
        void SetAutoTick(bool enabled);
    }
}
