/*
 * Tests the settings dialog, the pause menu and the limits on preferences. Each is checked in the
 * engine state it sets (listener volume, pause, post exposure, render scale) and again after a
 * fresh Game.Start. The fixture's own SetUp keeps the current render pipeline asset, and its
 * TearDown restores it along with the listener's volume and pause. These are global engine
 * settings, so they would otherwise carry over into later tests. The settings test runs from the
 * main menu without Begin, and the limits test writes a preferences file into the test's data
 * folder before starting again.
 */
using System.IO;
using System.Linq;
using MissionMoon.Player;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace MissionMoon.Tests
{
    // Settings in the main menu, the pause menu; then the preferences' limits.
    public sealed class SettingsTests : Play
    {
        /// <summary>
        /// The quality level in use before the test, put back in TearDown.
        /// </summary>
        RenderPipelineAsset pipeline;

        [SetUp]
        public void KeepPipeline() => pipeline = QualitySettings.renderPipeline;

        [TearDown]
        public void RestoreListener() { AudioListener.volume = 1f; AudioListener.pause = false; QualitySettings.renderPipeline = pipeline; }

        static ColorAdjustments Exposure(out Volume volume)
        {
            // The exposure control lives on a Volume component on the preferences object. Single
            // throws unless its profile holds exactly one ColorAdjustments.
            volume = GamePreferences.Instance.GetComponent<Volume>();
            return volume.sharedProfile.components.OfType<ColorAdjustments>().Single();
        }

        [Test]
        public void SettingsChangeVolumeBrightnessAndQualityAndAreKeptAcrossStarts()
        {
            string dialog = Do("click Настройки");
            // In the main menu both sliders start at 100 and the settings dialog's exit is
            // unavailable.
            Assert.That(dialog, Does.Contain("<Volume Slider 100>").And.Contain("<Brightness Slider 100>").And.Contain("[Выход] (недоступно)"));
            string set = Do("slide Volume 40", "slide Brightness 120", "click Низкое", "wait 0.1");
            Assert.That(set, Does.Contain("40%").And.Contain("120%"));
            Assert.That(AudioListener.volume, Is.EqualTo(.4f).Within(1e-4));
            ColorAdjustments exposure = Exposure(out Volume volume);
            // Worked: a brightness of 120% becomes a post exposure of log2(1.2), about 0.263.
            Assert.That(volume.enabled && Mathf.Approximately(exposure.postExposure.value, Mathf.Log(1.2f, 2f)), Is.True);
            // The low quality option sets the render scale to 0.7.
            Assert.That(((UniversalRenderPipelineAsset)QualitySettings.renderPipeline).renderScale, Is.EqualTo(.7f).Within(1e-4));
            GameObject[] markers = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID)
                .Where(t => t.name == "Selected Marker").Select(t => t.gameObject).ToArray();
            // In instance-id order only the first selection marker is active, the one for the
            // chosen low setting.
            Assert.That(markers.Select(m => m.activeSelf), Is.EqualTo(new[] { true, false, false }));
            // Esc closes the dialog.
            Assert.That(Do("press esc"), Does.Not.Contain("Громкость").And.Not.Contain("[Выход] (недоступно)"));

            Do("click Выход");
            Game.Start();
            // Volume and brightness come back from the saved preferences after leaving and
            // starting again.
            Assert.That(Do("click Настройки"), Does.Contain("<Volume Slider 40>").And.Contain("<Brightness Slider 120>"));
            Assert.That(GamePreferences.Instance.Quality, Is.EqualTo(0));
            Assert.That(Do("click Закрыть"), Does.Not.Contain("Громкость"));
        }

        [Test]
        public void EscPausesAndThePauseMenuResumesRestartsAndLeaves()
        {
            Begin();
            string paused = Do("press esc");
            Assert.That(paused, Does.Contain("Пауза").And.Contain("<Volume Slider 100>").And.Contain("[Продолжить]")
                .And.Contain("[Главное меню]").And.Contain("[Перезапустить миссию]"));
            float time = Time.time;
            Do("wait 1");
            // Paused: time scale 0, Time.time frozen through the one-second wait, and audio
            // paused.
            Assert.That((Time.timeScale, Time.time, AudioListener.pause), Is.EqualTo((0f, time, true)));
            Assert.That(Do("slide Volume 30"), Does.Contain("30%"));
            Assert.That(AudioListener.volume, Is.EqualTo(.3f).Within(1e-4));

            Assert.That(Do("press esc", "wait 0.5"), Does.Not.Contain("Пауза"));
            // Esc resumes, and time moves on.
            Assert.That(Time.time, Is.GreaterThan(time));
            Assert.That(Do("press esc", "click Продолжить", "wait 0.2"), Does.Not.Contain("Пауза"));
            Assert.That(Time.timeScale, Is.EqualTo(1f));

            // Restarting the mission goes back to the intro terminal.
            Assert.That(Do("press esc", "click Перезапустить", "wait 2"), Does.Contain("БОРТОВОЙ ТЕРМИНАЛ"));
            Do("press space", "wait 2");
            Assert.That(Do("press esc", "click Главное меню", "wait 1"), Does.Contain("[Новая игра]"));
        }

        [Test]
        public void PreferencesStayWithinTheirLimits()
        {
            GamePreferences preferences = GamePreferences.Instance;
            preferences.SetVolume(1.5f); preferences.SetBrightness(.2f); preferences.SetQuality(7);
            // Out-of-range values are clamped: volume to 0–1, brightness to 0.5–1.5 and quality to
            // 0–2.
            Assert.That((preferences.VolumeLevel, preferences.Brightness, preferences.Quality), Is.EqualTo((1f, .5f, 2)));
            preferences.SetVolume(-1f); preferences.SetBrightness(3f); preferences.SetQuality(-4);
            Assert.That((preferences.VolumeLevel, preferences.Brightness, preferences.Quality), Is.EqualTo((0f, 1.5f, 0)));

            File.WriteAllText(Path.Combine(data, "playerprefs.json"),
                "{\"MissionMoon.Settings.Volume\":4,\"MissionMoon.Settings.Brightness\":0.1,\"MissionMoon.Settings.Quality\":9}");
            Game.Start();
            preferences = GamePreferences.Instance;
            Assert.That((preferences.VolumeLevel, preferences.Brightness, preferences.Quality), Is.EqualTo((1f, .5f, 2)));
        }
    }
}
