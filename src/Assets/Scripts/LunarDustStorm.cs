/*
 * Runs a single dust-storm cycle, calm to warning to storm and back to calm, started when the sun
 * fades, and pushes the exposed player with periodic wind gusts. Nothing happens until Initialize
 * supplies the day/night cycle and the director and records the scene's fog settings. The first
 * frame the director is in control builds the particles, the audio and the HUD overlay. Each frame
 * then calls Tick, which advances the countdown and derives Strength, followed by the gust hazard
 * and the visual and audio effects that read it. Global fog is overridden while Strength is above
 * zero and put back from the recorded values afterwards or when the component is disabled.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace MissionMoon
{
    // A finite dust storm: calm -> 15 s warning -> 30 s storm.
    [DefaultExecutionOrder(300)]
    public sealed class LunarDustStorm : MonoBehaviour
    {
        [Min(1f)] public float warningSeconds = 15f;
        [Min(1f)] public float stormSeconds = 30f;

        [Header("Wind gusts")]
        [Min(0.1F)] public float exposureBeforeGust = 2.5F;
        /// <summary>
        /// Minimum seconds between two gusts that were applied; the cooldown only starts once
        /// ApplyStormGust accepts one.
        /// </summary>
        [Min(1f)] public float gustInterval = 8F;
        /// <summary>
        /// Horizontal and upward speeds are combined into a single gust vector in ApplyWindHazard.
        /// </summary>
        [Min(0f)] public float gustSpeed = 10F;
        [Min(0f)] public float gustLift = 3.2F;

        /// <summary>
        /// Shared by the gust direction, the particle orientation and the upwind spawn point in
        /// ApplyEffects.
        /// </summary>
        private static readonly Vector3 WindDirection = new Vector3(1f, -.025f, .43f).normalized;
        private enum Weather { Calm, Warning, Storm }
        private Weather state;
        private LunarDayNight cycle;
        private MoonCrashDirector director;
        /// <summary>
        /// armed starts true, so the first fall of sun visibility below .25 can raise a warning;
        /// fogOverridden records whether RenderSettings currently hold storm values.
        /// </summary>
        private bool armed = true, fogOverridden, originalFog;
        /// <summary>
        /// -1 means no beep has sounded yet in the current warning; Tick resets it whenever a
        /// warning starts.
        /// </summary>
        private int lastBeep = -1;
        private float remaining, originalDensity;
        private FogMode originalMode;
        private Color originalFogColor;
        private ParticleSystem dust, grains;
        private Material particleMaterial;
        private AudioSource wind, alert;
        private AudioLowPassFilter muffler;
        private AudioClip windClip, alertClip;
        private float exposure, gustCooldown;
        private int gustCount;
        private FirstPersonPlayer player;
        private CanvasGroup banner;
        private Image haze;
        private TextMeshProUGUI title, instruction;

        public bool Warning => state == Weather.Warning;
        public bool Active => state == Weather.Storm;
        public float Remaining => remaining;
        /// <summary>
        /// Envelope from 0 to 1 that is above zero only during Storm; it drives the gust threshold,
        /// emission, volume, haze and fog.
        /// </summary>
        public float Strength { get; private set; }

        /// <summary>
        /// Must run before Update does anything. The fog captured here is the baseline that
        /// RestoreFog writes back, so it must be read before this component changes any fog.
        /// </summary>
        internal void Initialize(LunarDayNight daylight, MoonCrashDirector owner)
        {
            cycle = daylight;
            director = owner;
            originalFog = RenderSettings.fog;
            originalMode = RenderSettings.fogMode;
            originalDensity = RenderSettings.fogDensity;
            originalFogColor = RenderSettings.fogColor;
        }

        private void Update()
        {
            if (!cycle || !director)
                return;

            if (PauseMenu.IsPaused)
                return;

            // The countdown is frozen rather than advanced here, so the storm resumes where it
            // stopped once the director regains control.
            if (!director.InControl || director.PlayerFailed)
            {
                if (banner)
                    banner.alpha = 0f;
                if (haze)
                    haze.color = Color.clear;
                if (wind)
                    wind.volume = 0f;
                return;
            }

            // banner doubles as the built flag: Build runs once, on the first frame with control.
            if (!banner)
                Build();

            // Tick runs first so that the hazard and the effects both see this frame's state and
            // Strength.
            Tick(Time.deltaTime);
            ApplyWindHazard(Time.deltaTime);
            ApplyEffects();
        }

        private void ApplyWindHazard(float seconds)
        {
            // The cooldown keeps running down even while the player is sheltered or the sky is
            // calm.
            gustCooldown = Mathf.Max(0f, gustCooldown - seconds);
            // Any break in exposure sets the counter back to zero, so only continuous unsheltered
            // time in a strong storm counts toward a gust.
            if (!Active || Strength < .60f || director.InStormShelter || !director.player.enabled)
            {
                exposure = 0f;
                return;
            }

            if (!player)
                player = director.player.GetComponent<FirstPersonPlayer>();

            // Time spent in full storm without cover accumulates until a sudden
            // wind gust sweeps the pilot off balance.
            exposure += Mathf.Max(0f, seconds);
            if (exposure < exposureBeforeGust || gustCooldown > 0f)
                return;

            Vector3 along = WindDirection;
            // Rotates the horizontal part of the wind about Y by up to ±20° so successive gusts
            // vary: gustCount 0 gives 0°, 1 gives sin(2.4)·20 ≈ 13.5°, and 2 gives sin(4.8)·20 ≈
            // -19.9°.
            Vector3 side = Quaternion.Euler(0, Mathf.Sin(gustCount * 2.4F) * 20F, 0) * new Vector3(along.x, 0, along.z).normalized;
            // If the player refuses the gust, exposure and cooldown are left as they are, so the
            // gust is tried again next frame.
            if (!player.ApplyStormGust(side * gustSpeed + Vector3.up * gustLift))
                return;

            exposure = 0f;
            gustCooldown = gustInterval;
            gustCount++;
            // The notice is shown only when the director's object also carries a LunarEconomy.
            LunarEconomy economy = director.GetComponent<LunarEconomy>();
            if (economy)
                economy.Notify("ПОРЫВ БУРИ · ВАС УНОСИТ");
        }

        /// <summary>
        /// Negative seconds are clamped away, so a negative step never lengthens a countdown.
        /// </summary>
        internal void Tick(float seconds)
        {
            if (state == Weather.Calm)
            {
                // Warning belongs to the approaching night, not to an ordinary
                // low-sun period after a crash.
                if (cycle.SunVisibility > .6f)
                    armed = true;

                // Hysteresis: once a warning fires, armed stays false until sun visibility climbs
                // above .6 again, so a given dusk raises at most one storm.
                if (armed && cycle.SunVisibility < .25f)
                {
                    state = Weather.Warning;
                    remaining = warningSeconds;
                    armed = false;
                    lastBeep = -1;
                }
            }
            else
            {
                // Any overshoot below zero is dropped, so the storm that follows always lasts the
                // full stormSeconds.
                remaining = Mathf.Max(0f, remaining - Mathf.Max(0f, seconds));
                if (remaining <= 0f)
                {
                    if (state == Weather.Warning)
                    {
                        state = Weather.Storm;
                        remaining = stormSeconds;
                    }
                    else
                    {
                        // Returning to Calm with armed still false keeps a new warning from
                        // starting until the sun rises again.
                        state = Weather.Calm;
                    }
                }
            }

            // Ramps in over the first 3 s and out over the last 4 s, since Mathf.SmoothStep clamps
            // its input. With stormSeconds 30 and remaining 28.5, it is SmoothStep(.5)·1 = .5. It
            // reaches the .60 gust threshold about 1.7 s after the start and falls below it with
            // about 2.3 s left. On the frame the storm begins, elapsed time is zero, so Strength
            // is 0.
            Strength = state == Weather.Storm
                ? Mathf.SmoothStep(0f, 1f, (stormSeconds - remaining) / 3f) * Mathf.SmoothStep(0f, 1f, remaining / 4f)
                : 0f;
        }

        private void ApplyEffects()
        {
            bool sheltered = director.InStormShelter;
            bool visible = state != Weather.Calm;
            banner.alpha = visible ? 1f : 0f;
            if (visible)
            {
                // Rounding up makes the banner read 15 at 14.2 s left, so it never shows 0 while
                // time remains.
                int seconds = Mathf.CeilToInt(remaining);
                title.text = Warning
                    ? $"БУРЯ ЧЕРЕЗ {seconds:00} С"
                    : $"ПЫЛЕВАЯ БУРЯ · {seconds:00} С";
                instruction.text =
                    Warning ? "Доберись до ближайшего укрытия"
                    : sheltered ? "В УКРЫТИИ · Дождись окончания бури"
                    : "Порывы сносят с ног. Укройся в корабле";

                // Beeps at the first displayed second of the warning (15 with the default), at 10,
                // and at every second from 5 down. Comparing with lastBeep plays each beep only
                // once even though the same second lasts many frames.
                int beep = Warning && (seconds == Mathf.CeilToInt(warningSeconds) || seconds == 10 || seconds <= 5)
                    ? seconds
                    : -1;
                if (beep >= 0 && beep != lastBeep)
                {
                    alert.PlayOneShot(alertClip);
                    lastBeep = beep;
                }
            }

            // Dust follows the mission view, blowing in from upwind.
            Vector3 origin = director.view.transform.position - WindDirection * 16f + Vector3.up * 3f;
            dust.transform.position = grains.transform.position = origin;

            // A warning adds a faint drift of .025, which gives about 2.1 dust sheets and 15
            // grains per second, against 85 and 600 at full strength.
            float amount = Strength + (Warning ? .025f : 0f);
            var emission = dust.emission;
            emission.rateOverTime = amount * 85f;
            var grainEmission = grains.emission;
            grainEmission.rateOverTime = amount * 600f;
            if (amount > 0f)
            {
                if (!dust.isPlaying)
                    dust.Play();
                if (!grains.isPlaying)
                    grains.Play();
            }
            else
            {
                // Only Calm gives zero, and clearing removes every live particle at once.
                dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                grains.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            // The loop already plays from Build at zero volume, so volume alone decides what is
            // heard; shelter cuts it from .20 to .035 of full.
            wind.volume = Strength * (sheltered ? .035f : .20f);
            if (Strength > 0f && !wind.isPlaying)
                wind.Play();
            // A 650 Hz cutoff muffles the wind while sheltered; 6000 Hz leaves it mostly open
            // outside.
            muffler.cutoffFrequency = sheltered ? 650f : 6000f;
            haze.color = new Color(.38F, .36F, .32F, sheltered ? 0f : Strength * .27F);

            if (Strength > 0f)
            {
                fogOverridden = true;
                RenderSettings.fog = true;
                RenderSettings.fogMode = FogMode.ExponentialSquared;
                // Blends from the recorded fog toward grey and toward a density of .045. If fog
                // was off before the storm, the density starts from 0 so the fog fades in.
                RenderSettings.fogColor = Color.Lerp(originalFogColor, new Color(.27F, .28F, .29F), Strength);
                RenderSettings.fogDensity = Mathf.Lerp(originalFog ? originalDensity : 0f, .045F, Strength);
            }
            else
            {
                RestoreFog();
            }
        }

        private void Build()
        {
            // This component owns the duplicated material and destroys it in OnDestroy, leaving
            // the director's own material untouched.
            particleMaterial = new Material(director.dust.GetComponent<ParticleSystemRenderer>().sharedMaterial);
            particleMaterial.name = "Storm dust · transparent";
            dust = MakeParticles("Storm dust sheets", .80f, 2.20f, .22f, 400);
            grains = MakeParticles("Storm airborne grains", .04f, .12f, .70f, 1600);
            windClip = MakeWind();
            alertClip = MakeAlert();
            wind = gameObject.AddComponent<AudioSource>();
            wind.clip = windClip;
            wind.loop = true;
            wind.playOnAwake = false;
            wind.volume = 0f;
            // Playing silently from the start means ApplyEffects only needs to adjust the volume.
            wind.Play();
            muffler = gameObject.AddComponent<AudioLowPassFilter>();
            alert = new GameObject("Storm warning sound").AddComponent<AudioSource>();
            alert.transform.SetParent(transform, false);
            alert.playOnAwake = false;
            alert.volume = .16F;
            // Both storm sources take the impact audio's mixer group only when impact audio
            // exists.
            if (director.impactAudio)
                wind.outputAudioMixerGroup = alert.outputAudioMixerGroup = director.impactAudio.outputAudioMixerGroup;

            Canvas canvas = director.status.GetComponentInParent<Canvas>();
            GameObject hazeObject = new GameObject("Storm visor haze", typeof(RectTransform), typeof(Image));
            hazeObject.transform.SetParent(canvas.transform, false);
            RectTransform hazeRect = (RectTransform)hazeObject.transform;
            hazeRect.anchorMin = Vector2.zero;
            hazeRect.anchorMax = Vector2.one;
            hazeRect.offsetMin = hazeRect.offsetMax = Vector2.zero;
            // As the first child it draws beneath the rest of the HUD on that canvas.
            hazeRect.SetAsFirstSibling();
            haze = hazeObject.GetComponent<Image>();
            haze.raycastTarget = false;
            haze.color = Color.clear;

            GameObject panel = new GameObject("Storm warning", typeof(RectTransform), typeof(CanvasGroup), typeof(HudPlateGraphic));
            RectTransform rect = (RectTransform)panel.transform;
            rect.SetParent(canvas.transform, false);
            rect.pivot = new Vector2(.5F, 1F);
            rect.anchorMin = rect.anchorMax = new Vector2(.5F, 1F);
            // Hangs from the top centre of the canvas, 154 px down, with a size of 680 by 88.
            rect.anchoredPosition = new Vector2(0, -154);
            rect.sizeDelta = new Vector2(680, 88);
            Graphic plate = panel.GetComponent<HudPlateGraphic>();
            plate.color = new Color(.08F, .05F, .035F, .94F);
            plate.raycastTarget = false;
            banner = panel.GetComponent<CanvasGroup>();
            banner.alpha = 0f;
            banner.blocksRaycasts = banner.interactable = false;

            // Coordinates are offsets from the panel's top-left corner; negative y moves a label
            // down.
            Label(panel.transform, "Alarm symbol", "!", 18, -11, 32, 56, 42, new Color32(255, 178, 77, 255));
            title = Label(panel.transform, "Storm countdown", "", 66, -10, 590, 30, 25, new Color32(255, 178, 77, 255));
            instruction = Label(panel.transform, "Shelter instruction", "", 66, -46, 590, 30, 21, new Color32(247, 244, 236, 255));
        }

        private ParticleSystem MakeParticles(string name, float minSize, float maxSize, float alpha, int limit)
        {
            GameObject host = new GameObject(name);
            host.transform.SetParent(transform, false);
            // Pointing the emitter along the wind keeps the box spread across the flow, and the
            // system stays stopped until ApplyEffects plays it.
            host.transform.rotation = Quaternion.LookRotation(WindDirection);
            ParticleSystem system = host.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.playOnAwake = false;
            main.loop = true;
            // World space keeps particles on their path when the emitter jumps with the camera
            // each frame.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(12f, 19f);
            main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            main.startColor = new Color(.64F, .61F, .54F, alpha);
            main.maxParticles = limit;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(38f, 11f, 7f);
            var emission = system.emission;
            // Emission starts at zero; ApplyEffects sets the real rate every frame.
            emission.rateOverTime = 0f;
            var color = system.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            // Alpha rises over the first 15% of a particle's life and fades over the last 35%, so
            // particles neither pop in nor vanish abruptly.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, .15f),
                    new GradientAlphaKey(1f, .65f),
                    new GradientAlphaKey(0f, 1f)
                });
            color.color = gradient;
            var noise = system.noise;
            noise.enabled = true;
            noise.strength = .70f;
            noise.frequency = .35f;
            noise.scrollSpeed = .6f;
            // Dust dies on terrain and walls instead of passing through them.
            var collision = system.collision;
            collision.enabled = true;
            collision.type = ParticleSystemCollisionType.World;
            collision.quality = ParticleSystemCollisionQuality.Low;
            collision.lifetimeLoss = 1f;
            var renderer = host.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = particleMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return system;
        }

        /// <summary>
        /// Pivot and anchors sit at the parent's top-left corner, so x and y place the label's
        /// top-left corner. The font is taken from the director's status text.
        /// </summary>
        private TextMeshProUGUI Label(Transform parent, string name, string text, float x, float y, float w, float h, float size, Color color)
        {
            TextMeshProUGUI label = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            RectTransform rect = label.rectTransform;
            rect.SetParent(parent, false);
            rect.pivot = new Vector2(0, 1);
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(w, h);
            label.font = director.status.font;
            label.fontSize = size;
            label.text = text;
            label.color = color;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            return label;
        }

        /// <summary>
        /// Builds 88200 mono samples at 22050 Hz, four seconds of audio. Each sample moves 9%
        /// toward fresh noise, which smooths it into a rumble, and two sines applied across the
        /// clip (2 and 5 cycles) vary its loudness. The fixed seed yields the same clip every run.
        /// </summary>
        private static AudioClip MakeWind()
        {
            const int samples = 88200;
            float[] data = new float[samples];
            System.Random noise = new System.Random(7401);
            float value = 0f;
            for (int i = 0; i < samples; i++)
            {
                value = Mathf.Lerp(value, (float)noise.NextDouble() * 2f - 1f, .09f);
                float t = (float)i / samples;
                data[i] = value * (.55F + .2F * Mathf.Sin(t * Mathf.PI * 4) + .15F * Mathf.Sin(t * Mathf.PI * 10));
            }

            // The last 400 samples are blended progressively toward the first 400 to soften the
            // seam when the loop wraps.
            const int fade = 400;
            for (int i = 0; i < fade; i++)
                data[samples - fade + i] = Mathf.Lerp(data[samples - fade + i], data[i], i / (float)(fade - 1));
            AudioClip clip = AudioClip.Create("Lunar storm rumble", samples, 1, 22050, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static AudioClip MakeAlert()
        {
            // About 0.15 s of a 740 Hz tone, shaped by a half-sine envelope that starts and ends
            // at zero and peaks at .30.
            const int samples = 3308;
            float[] data = new float[samples];
            for (int i = 0; i < samples; i++)
                data[i] = Mathf.Sin(i * 2 * Mathf.PI * 740 / 22050f) * Mathf.Sin(Mathf.PI * i / samples) * .30F;
            AudioClip clip = AudioClip.Create("Storm warning pulse", samples, 1, 22050, false);
            clip.SetData(data, 0);
            return clip;
        }

        private void RestoreFog()
        {
            // Writes nothing unless this component changed the fog, so fog set elsewhere is left
            // alone.
            if (!fogOverridden)
                return;
            RenderSettings.fog = originalFog;
            RenderSettings.fogMode = originalMode;
            RenderSettings.fogDensity = originalDensity;
            RenderSettings.fogColor = originalFogColor;
            fogOverridden = false;
        }

        private void OnDisable()
        {
            // Clears the gust progress and the visible and audible output, but keeps state and
            // remaining.
            exposure = gustCooldown = 0f;
            RestoreFog();
            if (banner)
                banner.alpha = 0f;
            if (haze)
                haze.color = Color.clear;
            if (wind)
                wind.Stop();
            if (dust)
                dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (grains)
                grains.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// The banner and haze hang under the HUD canvas rather than under this object, so they are
        /// destroyed explicitly, together with the runtime material and clips.
        /// </summary>
        private void OnDestroy()
        {
            if (banner)
                Destroy(banner.gameObject);
            if (haze)
                Destroy(haze.gameObject);
            if (particleMaterial)
                Destroy(particleMaterial);
            if (windClip)
                Destroy(windClip);
            if (alertClip)
                Destroy(alertClip);
        }
    }
}
