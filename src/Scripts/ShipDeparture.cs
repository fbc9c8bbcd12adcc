/*
 * Plays a scripted 25-second liftoff once a list of ship, player and mission checks all pass.
 * TryBegin runs the checks, turns the director off and starts Prepare. Prepare saves a checkpoint,
 * records the ship's start pose and the cockpit camera offset, builds an overlay canvas and the
 * particle and audio effects, and then evaluates time zero. Each frame, Update reads Shift and
 * calls Advance, which moves a clock that stalls between 10 and 15 seconds unless oxygen is
 * vented. Evaluate turns that clock into ship pose, camera, effects, audio and HUD. At 25 seconds
 * Complete shows an ending panel with a menu button.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MissionMoon
{
    public sealed class ShipDeparture : MonoBehaviour
    {
        static readonly Color Cream = new Color32(246, 239, 221, 255);
        static readonly Color Amber = new Color32(255, 178, 77, 255);

        MoonCrashDirector director;
        ShipPowerMission power;
        OxygenReserve oxygen;
        PauseMenu pause;
        /// <summary>
        /// Set once in Prepare: forward is the horizontal direction from cockpit to cockpitLook,
        /// and side is the horizontal axis across it; every flight path in Evaluate is built on
        /// these.
        /// </summary>
        Vector3 origin; Vector3 forward; Vector3 side;
        /// <summary>
        /// Kept in ship-local space, so reapplying it through ship.TransformPoint keeps the cockpit
        /// camera attached to the moving ship.
        /// </summary>
        Vector3 cockpitPosition;
        Quaternion initialRotation, cockpitRotation;
        Canvas canvas; CanvasGroup warning; CanvasGroup ending;
        Image blackout, oxygenFill;
        TextMeshProUGUI chapter, caption, subtitle, countdown, oxygenLabel, telemetry, ventHint;
        Button menuButton;
        ParticleSystem launchDust; readonly ParticleSystem[] vents = new ParticleSystem[2];
        AudioSource gas;
        /// <summary>
        /// previousStage starts at -1, so the first Evaluate always counts as a stage change.
        /// </summary>
        int previousStage = -1; bool originalFog; bool venting;
        /// <summary>
        /// motionClock adds up frame time even while Elapsed is stalled, so the jitter keeps
        /// moving; boostBlend eases toward 1 while venting; ignitionKick jumps to 1 when venting
        /// starts and then decays.
        /// </summary>
        float motionClock, boostBlend, ignitionKick;

        public bool Active { get; private set; }
        public bool Finished { get; private set; }
        internal float Elapsed { get; private set; }

        /// <summary>
        /// Returns false if already active or any check fails; oxygen must be pressurized and hold
        /// at least 99% of capacity, so with capacity 100 the Amount must be at least 99.
        /// </summary>
        public bool TryBegin()
        {
            if (Active) return false;
            director = GetComponent<MoonCrashDirector>();
            power = GetComponent<ShipPowerMission>();
            if (!director || !power || !director.InControl || director.PlayerFailed || !power.PilotSeated
                || !power.FinalSystemsChecked || !power.MethaneFueled
                || !director.crashStates || !director.crashStates.AllRepaired
                || director.HatchOpen || !director.airFilterMission.Installed)
                return false;
            oxygen = director.player.GetComponent<OxygenReserve>();
            if (!oxygen.Pressurized || oxygen.Amount < oxygen.capacity * 0.99f) return false;
            Active = true;
            // The director is disabled before the coroutine starts, since Prepare may yield on the
            // save for several frames.
            director.enabled = false;
            StartCoroutine(Prepare());
            return true;
        }

        /// <summary>
        /// canvas stays null until BuildPresentation, so Update, Advance and Evaluate all return
        /// early while the save is being awaited.
        /// </summary>
        IEnumerator Prepare()
        {
            var save = GetComponent<MissionCheckpoint>();
            // Waits for the checkpoint coroutine, so the save is taken before any departure state
            // is changed.
            if (save) yield return save.SaveBeforeDeparture();

            // The ship and view poses are captured before EnterDeparture runs.
            origin = director.ship.position; initialRotation = director.ship.rotation; forward = Vector3.ProjectOnPlane(director.cockpitLook.position - director.cockpit.position, Vector3.up).normalized; side = Vector3.Cross(Vector3.up,forward).normalized;
            cockpitPosition = director.ship.InverseTransformPoint(director.view.transform.position); cockpitRotation = Quaternion.Inverse(director.ship.rotation)*director.view.transform.rotation;
            director.EnterDeparture();
            power.enabled = false;
            pause = FindAnyObjectByType<PauseMenu>();
            // The fog setting is kept so OnDestroy can restore it.
            originalFog = RenderSettings.fog;
            RenderSettings.fog = false;
            BuildPresentation();
            BuildEffects();
            director.engineAudio.volume=0.12f;
            director.engineAudio.Play();
            director.alarmAudio.Stop();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            // Places ship, camera and HUD at the countdown start and sets previousStage to 0.
            Evaluate(0);
        }

        void Update()
        {
            if (!Active || Finished || !canvas || PauseMenu.IsPaused) return;
            var keyboard = Keyboard.current;
            // Shift only counts while the application has focus.
            bool oxygenHeld = Application.isFocused && keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
            Advance(Time.deltaTime, oxygenHeld);
        }

        /// <summary>
        /// Takes the time step and the input as arguments, so the timeline can be driven without
        /// Update; a negative step is treated as zero.
        /// </summary>
        internal void Advance(float seconds, bool oxygenHeld)
        {
            if (!Active || Finished || !canvas || PauseMenu.IsPaused) return;
            var frame = Mathf.Max(0f,seconds);
            bool wasVenting = venting;
            // Venting is possible only inside the 10–15 s window, judged by the Elapsed value from
            // before this step.
            venting = Elapsed >= 10f && Elapsed < 15f && oxygenHeld;
            motionClock += frame;
            if (venting && !wasVenting) ignitionKick = 1f;
            // Exponential decay: after 0.2 s the kick falls to e^-1, about 0.37.
            ignitionKick *= Mathf.Exp(-frame*5f);
            // Smoothing that does not depend on frame rate, rising at rate 8 and falling at rate
            // 5; with a 0.1 s frame while venting, it moves 1-e^-0.8 ≈ 55% of the way to 1.
            boostBlend = Mathf.Lerp(boostBlend, venting ? 1f : 0f, 1f-Mathf.Exp(-frame*(venting?8f:5f)));
            // Capped at 10 so the stall is never skipped: at 9.98 with a 0.05 s frame the result
            // is 10, not 10.03. Between 10 and 15 time moves only while venting; after that it
            // runs freely to 25.
            float next = Elapsed < 10f ? Mathf.Min(10f,Elapsed+frame)
                : Elapsed < 15f ? venting ? Mathf.Min(15f,Elapsed+frame) : Elapsed
                : Mathf.Min(25f,Elapsed+frame);
            Evaluate(next);
            if (Elapsed>=25f) Complete();
        }

        /// <summary>
        /// Recomputes the whole pose from the clamped time each call instead of integrating motion,
        /// so the result depends only on time plus the three motion fields.
        /// </summary>
        internal void Evaluate(float seconds)
        {
            if (!canvas) return;
            float elapsed = Mathf.Clamp(seconds,0f,25f);
            Elapsed=elapsed;
            // Stages are countdown below 3 s, liftoff 3–7, thrust shortfall 7–10, venting window
            // 10–15, climb 15–22 and fade 22–25.
            int stage = elapsed<3f?0:elapsed<7f?1:elapsed<10f?2:elapsed<15f?3:elapsed<22f?4:5;
            // climb goes from 0 at 15 s to 1 at 23 s and is squared below; at 19 s climb is 0.5,
            // so ascent is 12+260·0.25 = 77.
            float climb = Mathf.Clamp01((elapsed-15)/8f);
            // Height rises 0→5 during liftoff, wobbles ±0.35 around 5 during the shortfall, goes
            // 5→12 through the venting window, then grows quadratically.
            float ascent=elapsed<7f?Mathf.SmoothStep(0,1,Mathf.InverseLerp(3,7,elapsed))*5f
                : elapsed<10f ? 5+Mathf.Sin((elapsed-7)*3f)*0.35f
                : elapsed<15f ? Mathf.Lerp(5,12f,Mathf.InverseLerp(10,15,elapsed))
                : 12+260f*climb*climb;
            // Forward travel goes 0→3 by 7 s, holds until 10, goes 3→15 through the window, then
            // reaches 395 at 23 s.
            float launch = elapsed<10f?Mathf.SmoothStep(0,1,Mathf.InverseLerp(3,7,elapsed))*3f
                : elapsed<15f?Mathf.Lerp(3,15,Mathf.InverseLerp(10,15,elapsed))
                : 15+380f*climb*climb;
            Vector3 position = origin + Vector3.up*ascent + forward*launch;

            // Negative X-axis angles tilt the nose up: 12° after liftoff, ±4° wobble during the
            // shortfall, 18° by 15 s, 43° by 23 s.
            float pitch=elapsed<7f?-12f*Mathf.SmoothStep(0,1,Mathf.InverseLerp(3,7,elapsed))
                : elapsed<10f ? -12+Mathf.Sin(elapsed*4f)*4f
                : elapsed<15f ? Mathf.Lerp(-12f,-18f,Mathf.InverseLerp(10,15,elapsed))
                : Mathf.Lerp(-18f,-43f,Mathf.Clamp01((elapsed-15)/8f));
            // Roll sways only from 7 to 15 s, and its amplitude shrinks to zero across 10–15 s.
            float roll = elapsed>=7f && elapsed<15f ? Mathf.Sin(elapsed*5f)*4f*(1f-Mathf.InverseLerp(10,15,elapsed)) : 0f;
            Quaternion heading = Quaternion.LookRotation(forward)*Quaternion.Euler(pitch,0f,roll);
            // Blends from the parked rotation to the flight heading between 2 and 5 s, so the ship
            // does not snap at the start.
            Quaternion rotation = Quaternion.Slerp(initialRotation,heading,Mathf.Clamp01((elapsed-2f)/3f));

            // intensity is 1 from 10 s and eases to 0 between 15 and 16 s; thrustIntensity also
            // scales it by boostBlend, so the fast jitter shows only while venting.
            float intensity = elapsed>=10f?1f-Mathf.SmoothStep(0,1,Mathf.InverseLerp(15,16,elapsed)):0f;
            float thrustIntensity=boostBlend*intensity;
            float t = motionClock;
            Vector3 ignitionOffset = side*(Mathf.Sin(t*1.9f)*0.035f*intensity + (Mathf.Sin(t*37f)+0.45f*Mathf.Sin(t*61f))*0.045f*thrustIntensity)
                + Vector3.up*((Mathf.Sin(t*43f)+0.35f*Mathf.Sin(t*73f))*0.065f*thrustIntensity+Mathf.Sin(t*2.8f)*0.055f*intensity+0.12f*ignitionKick*intensity);
            Vector3 visualEuler = new Vector3(Mathf.Sin(t*2.1f)*0.7f*intensity+(Mathf.Sin(t*31f)*1.15f+Mathf.Sin(t*11f)*0.65f)*thrustIntensity-ignitionKick*1.8f*intensity,
                Mathf.Sin(t*1.5f)*0.25f*intensity+Mathf.Sin(t*23f)*0.45f*thrustIntensity,
                Mathf.Sin(t*1.7f)*1.1f*intensity+(Mathf.Sin(t*27f)*1.8f+Mathf.Sin(t*9f)*0.8f)*thrustIntensity);
            // Jitter is added only to the ship; position and rotation stay unjittered for the
            // camera target below.
            director.ship.SetPositionAndRotation(position+ignitionOffset, rotation*Quaternion.Euler(visualEuler));
            // The first argument fades from 1 to 0 between 5 and 9 s.
            director.crashStates.Apply((1f-Mathf.SmoothStep(0,1,Mathf.InverseLerp(5,9,elapsed))),0f,1f);

            // Cockpit view during the countdown and the 7–10 s shortfall; outside cameras
            // otherwise.
            bool cockpitView = elapsed<3f || elapsed>=7f && elapsed<10f;
            // Converts a point 3.05 up in the visual's space into ship-local space, then places it
            // with the unjittered pose, so outside cameras do not follow the shake.
            Vector3 shipLookTarget = position+rotation*director.ship.InverseTransformPoint(director.visual.TransformPoint(new Vector3(0,3.05f,0)));
            var camera = director.view;
            if (cockpitView)
            {
                // Uses the jittered ship transform, so the cockpit camera shakes with the hull.
                camera.transform.SetPositionAndRotation(director.ship.TransformPoint(cockpitPosition),
                    director.ship.rotation*cockpitRotation);
                camera.fieldOfView=68f;
            }
            else
            {
                // Outside shots: behind and to the side during liftoff, ahead during the venting
                // window, trailing a point halfway between origin and the ship until 19 s, then a
                // fixed wide shot from the launch site.
                Vector3 cameraPosition = elapsed<7f ? position-forward*14f+side*13f+Vector3.up*7f
                    : elapsed<15f ? position+forward*16f+side*13f+Vector3.up*6f
                    : elapsed<19f ? Vector3.Lerp(origin,position,0.45f)-forward*20f+side*17f+Vector3.up*9f
                    : origin-forward*58f+side*65f+Vector3.up*38f;
                camera.transform.SetPositionAndRotation(cameraPosition,Quaternion.LookRotation(shipLookTarget-cameraPosition));
                camera.fieldOfView = elapsed<19f?48:54;
            }
            // Shake is 0.08 in stage 2, fades from 0.035 to 0 in stage 3, is zero in stages 4–5,
            // and in stages 0–1 ramps to 0.012 over 3–7 s.
            float shake = stage==2 ? 0.08f : stage==3 ? 0.035f*(1f-Mathf.InverseLerp(10,15,elapsed)) :
                stage>=2?0f:0.012f*Mathf.SmoothStep(0,1,Mathf.InverseLerp(3,7,elapsed));
            // Applied after the camera is placed, in camera-local axes; it is driven by elapsed,
            // not motionClock.
            camera.transform.position += camera.transform.rotation*new Vector3(Mathf.Sin(elapsed*47f),Mathf.Sin(elapsed*61f),0f)*shake;
            if (shake>0) camera.transform.rotation*=Quaternion.Euler(Mathf.Sin(elapsed*53f)*shake*12f,0f,Mathf.Sin(elapsed*41f)*shake*8f);

            // One-shot actions fire only when the stage number changes.
            if (stage!=previousStage)
            {
                if (stage==1) {director.thruster.Play(); launchDust.Play();}
                if (stage==2) director.alarmAudio.Play();
                if (stage>=4)
                {
                    director.alarmAudio.Stop(); gas.Stop(); foreach (var vent in vents) vent.Stop(); launchDust.Stop();
                }
                previousStage=stage;
            }

            bool displayVentActive = stage==3 && venting;
            // Vents stop emitting without clearing, so released particles finish their lifetime.
            if (displayVentActive) foreach (var vent in vents) {if (!vent.isPlaying) vent.Play();} else foreach (var vent in vents) {if (vent.isPlaying) vent.Stop(false, ParticleSystemStopBehavior.StopEmitting);}
            if (displayVentActive && !gas.isPlaying) gas.Play(); else if (!displayVentActive && gas.isPlaying) gas.Stop();
            // Reserve drops from 1 at 10 s to 0 at 15 s; at 12.5 s it is 0.5, which is sent to
            // VentForDeparture and shown as 50%.
            float reserve = 1f-Mathf.InverseLerp(10,15,elapsed);
            oxygen.VentForDeparture(reserve);
            float thrustLevel = elapsed<3f?Mathf.Lerp(.12f,.32f,elapsed/3f):stage==2?.24f:.44f;
            // Engine volume fades to zero over 22–25 s.
            director.engineAudio.volume = thrustLevel*(1f-Mathf.InverseLerp(22f,25f,elapsed));
            director.engineAudio.pitch=stage==2?.74f+.1f*Mathf.Sin(elapsed*13f):Mathf.Lerp(.8f,1.2f,Mathf.SmoothStep(0,1,Mathf.InverseLerp(3,7,elapsed)));
            director.engineLight.intensity = elapsed<3 ? 2f+elapsed : 10f+Mathf.Sin(elapsed*29f)*2f;
            // During stages 2–3 the warning light flashes between 4 and 0.4 on the sign of a sine.
            director.warningLight.intensity = stage==2 || stage==3 ? (Mathf.Sin(elapsed*9)>0f?4f:.4f) : .5f;
            if (elapsed>22f)
            {
                // Tapers the 180 particles/s set in BuildEffects down to 0 by 25 s.
                var smoke = director.thruster.emission; smoke.rateOverTime=Mathf.Lerp(180f,0f,Mathf.InverseLerp(22f,25f,elapsed));
            }
            chapter.text = stage<2 ? "ВОЗВРАЩЕНИЕ  /  ЗАПУСК" : stage<4 ? "ВОЗВРАЩЕНИЕ  /  АВАРИЙНЫЙ РЕЖИМ" : "ВОЗВРАЩЕНИЕ  /  КУРС НА ЗЕМЛЮ";
            // Height is shown as three digits, so 77.3 shows as 077.
            telemetry.text = $"ВЫСОТА  {ascent:000} м     •     ДВИГАТЕЛЬ  {(stage==2?"НЕСТАБИЛЕН":"ВКЛ.")}";
            // Counts down 3, 2, 1: at 0.5 s CeilToInt(2.5) is 3; at 2.1 s it is 1.
            countdown.text = stage==0 ? Mathf.CeilToInt(3f-elapsed).ToString() : "";
            caption.text = stage==2 ? "ТЯГИ НЕ ХВАТАЕТ" : stage==3 ? (displayVentActive?"СБРОС КИСЛОРОДА · УДЕРЖИВАЙ SHIFT":"НУЖНА ДОПОЛНИТЕЛЬНАЯ ТЯГА") : stage==1?"ОТРЫВ ОТ ПОВЕРХНОСТИ":stage==0?"ПРЕДСТАРТОВЫЙ ОТСЧЁТ":"ТРАЕКТОРИЯ СТАБИЛЬНА";
            caption.color = stage==2||stage==3 ? Amber:Cream;
            subtitle.text = stage==2 ? "Тяги не хватает. Корабль теряет устойчивость." : stage==3 ? (displayVentActive?"Кислород выходит через нижние клапаны. Продолжай держать Shift.":"Зажми Shift, чтобы выпустить кислород вниз и помочь кораблю набрать высоту.") : stage==1?"Есть отрыв. Набираем высоту.":stage==0?"Люк закрыт. Топливо подано. Запускаем двигатель.":"Корпус выровнен. Основной двигатель выводит корабль с Луны.";
            warning.alpha=stage==2||stage==3?1f:0f;
            // The bar keeps its left edge and shrinks to 584·reserve, the track width times the
            // reserve.
            oxygenFill.fillAmount=reserve; oxygenFill.rectTransform.sizeDelta=new Vector2(584f*reserve,10f);
            oxygenLabel.text=$"КИСЛОРОД  {Mathf.RoundToInt(reserve*100f)}%";
            ventHint.text = stage==2 ? "ПРИГОТОВЬСЯ ВЫПУСТИТЬ КИСЛОРОД" : displayVentActive ? "ДЕРЖИ SHIFT · ДОПОЛНИТЕЛЬНАЯ ТЯГА" : "УДЕРЖИВАЙ SHIFT — КИСЛОРОД ВНИЗ";
            // Fades to black between 22.5 and 25 s.
            blackout.color=new Color(0,0,0,Mathf.InverseLerp(22.5f,25f,elapsed));
        }

        /// <summary>
        /// Guarded so it runs once. It stops sound and thrust, hides the HUD (caption's parent is
        /// the Transmission plate), shows the ending, disables the pause menu, frees the cursor and
        /// selects the menu button for keyboard navigation.
        /// </summary>
        void Complete()
        {
            if (Finished) return;
            Finished = true;
            director.engineAudio.Stop(); director.alarmAudio.Stop(); gas.Stop(); director.thruster.Stop();
            director.engineLight.intensity = 0f;
            chapter.gameObject.SetActive(false); telemetry.gameObject.SetActive(false); caption.transform.parent.gameObject.SetActive(false);
            ending.alpha=1f; ending.interactable=ending.blocksRaycasts=true;
            if (pause) pause.enabled=false;
            Cursor.lockState=CursorLockMode.None; Cursor.visible=true;
            EventSystem.current?.SetSelectedGameObject(menuButton.gameObject);
        }

        /// <summary>
        /// Retunes the director's thruster, clones the dust effect at the launch site, builds two
        /// mirrored oxygen vents under the visual, and adds a looping gas source on the engine's
        /// mixer group.
        /// </summary>
        void BuildEffects()
        {
            var thrusterMain=director.thruster.main;
            thrusterMain.startLifetime=.42f; thrusterMain.startSpeed=20f; thrusterMain.startSize=.38f;
            thrusterMain.startColor=new Color(.25f,.65f,1f,.8f); thrusterMain.loop=true;
            var shape=director.thruster.shape;
            shape.angle=7f;
            shape.radius=.19f;
            var rate=director.thruster.emission;
            rate.rateOverTime=180f;

            launchDust=Instantiate(director.dust,origin+Vector3.up*.35f,Quaternion.Euler(-90f,0f,0f));
            launchDust.name="Launch regolith";
            // Cleared so nothing shows until stage 1 plays it.
            launchDust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var dustMain=launchDust.main;
            dustMain.loop=true; dustMain.startSpeed=4f; dustMain.startLifetime=1.7f; dustMain.startSize=.65f;
            var dustRate=launchDust.emission;
            dustRate.rateOverTime=90f;
            var dustShape=launchDust.shape;
            dustShape.shapeType=ParticleSystemShapeType.Circle; dustShape.radius=2.5f;
            for(int i=0;i<vents.Length;i++)
            {
                var vent = new GameObject("Downward oxygen vent " + i);
                vent.transform.SetParent(director.visual,false);
                vent.transform.localPosition=new Vector3(-1.4f,1.3f,i==0?-.85f:.85f);
                // Points each emitter's forward axis straight down.
                vent.transform.localRotation=Quaternion.LookRotation(Vector3.down,Vector3.forward);
                var ps=vent.AddComponent<ParticleSystem>(); ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
                var main=ps.main; main.loop=true; main.startLifetime=.8f; main.startSpeed=13f;
                main.startSize=new ParticleSystem.MinMaxCurve(.3f,.6f);
                // World simulation leaves the plume behind as the ship climbs.
                main.startColor=new Color(.75f,.9f,1f,1f); main.simulationSpace=ParticleSystemSimulationSpace.World; main.maxParticles=400;
                var em=ps.emission; em.rateOverTime=100f;
                var ventShape=ps.shape; ventShape.shapeType=ParticleSystemShapeType.Cone; ventShape.angle=9f; ventShape.radius=.06f;
                var col=ps.colorOverLifetime; col.enabled=true;
                var gradient=new Gradient();
                gradient.SetKeys(new GradientColorKey[]{new GradientColorKey(Color.white,0),new GradientColorKey(new Color(.58f,.78f,1f),1)},
                    new GradientAlphaKey[]{new GradientAlphaKey(.9f,0),new GradientAlphaKey(.75f,.35f),new GradientAlphaKey(0,1)});
                col.color=gradient;
                var size=ps.sizeOverLifetime; size.enabled=true; size.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,.25f,1,1.8f));
                var renderer=ps.GetComponent<ParticleSystemRenderer>();
                // The vents reuse the thruster's particle material.
                renderer.sharedMaterial=director.thruster.GetComponent<ParticleSystemRenderer>().sharedMaterial;
                renderer.renderMode=ParticleSystemRenderMode.Stretch;
                renderer.lengthScale=1.4f;
                renderer.velocityScale=.03f;
                vents[i]=ps;
            }
            gas=gameObject.AddComponent<AudioSource>();
            gas.clip=Resources.Load<MissionAudioLibrary>("MissionAudio").jetpack;
            gas.outputAudioMixerGroup=director.engineAudio.outputAudioMixerGroup;
            gas.loop=true; gas.playOnAwake=false;gas.volume=.5f; gas.pitch=.8f;
        }

        /// <summary>
        /// Builds a screen overlay at sorting order 80, scaled from a 1920×1080 reference, with all
        /// elements hidden or empty until Evaluate fills them.
        /// </summary>
        void BuildPresentation()
        {
            var root = new GameObject("Departure presentation", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            root.transform.SetParent(transform,false);
            canvas=root.GetComponent<Canvas>(); canvas.renderMode=RenderMode.ScreenSpaceOverlay; canvas.sortingOrder=80;
            var scaler=root.GetComponent<CanvasScaler>(); scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution=new Vector2(1920,1080); scaler.matchWidthOrHeight=.5f;
            // Created first, so later siblings draw above the fade.
            blackout=Box("Flight fade",root.transform,Vector2.one*.5f,Vector2.zero,Vector2.zero,Color.clear);Stretch(blackout.rectTransform);
            Box("Top letterbox",root.transform,new Vector2(.5f,1f),new Vector2(0,-42),new Vector2(2600,84),Color.black);
            Box("Bottom letterbox",root.transform,new Vector2(.5f,0f),new Vector2(0,42),new Vector2(2600,84),Color.black);
            chapter=Label("Flight chapter",root.transform,new Vector2(0,1),new Vector2(56,-42),new Vector2(1200,36),20,Amber,TextAlignmentOptions.MidlineLeft);
            telemetry=Label("Flight telemetry",root.transform,new Vector2(1,1),new Vector2(-56,-42),new Vector2(620,30),16,Cream,TextAlignmentOptions.MidlineRight);
            var screenPanel=Plate("Transmission",root.transform,new Vector2(.5f,0),new Vector2(0,172),new Vector2(1140,140));
            caption=Label("Flight status",screenPanel,new Vector2(.5f,.5f),new Vector2(0,34),new Vector2(1052,36),22,Cream,TextAlignmentOptions.Center);
            subtitle=Label("Flight subtitle",screenPanel,new Vector2(.5f,.5f),new Vector2(0,-21),new Vector2(1052,64),21,Cream,TextAlignmentOptions.Center);
            countdown=Label("Ignition countdown",root.transform,Vector2.one*.5f,Vector2.zero,new Vector2(240,150),90,Cream,TextAlignmentOptions.Center);
            var oxygenPanel=Plate("Oxygen release",root.transform,new Vector2(.5f,1f),new Vector2(0,-186),new Vector2(680,148));
            // Hides the oxygen panel until stages 2–3 set alpha to 1.
            warning=oxygenPanel.gameObject.AddComponent<CanvasGroup>(); warning.alpha=0f; warning.blocksRaycasts=false;
            oxygenLabel=Label("Venting oxygen",oxygenPanel,Vector2.one*.5f,new Vector2(0,33),new Vector2(600,38),25,Amber,TextAlignmentOptions.Center);
            ventHint=Label("Oxygen boost control",oxygenPanel,Vector2.one*.5f,new Vector2(0,-46),new Vector2(620,30),16,Cream,TextAlignmentOptions.Center);
            Box("Reserve track",oxygenPanel,Vector2.one*.5f,new Vector2(0,-10),new Vector2(584,10),new Color(.22f,.34f,.38f));
            oxygenFill=Box("Reserve level",oxygenPanel,Vector2.one*.5f,new Vector2(0,-10),new Vector2(584,10),Amber);
            // A left pivot at x = -292, half the track width, pins the fill's left edge to the
            // track, so shrinking the width pulls in the right edge.
            oxygenFill.rectTransform.pivot=new Vector2(0,.5f);oxygenFill.rectTransform.anchoredPosition=new Vector2(-292,-10);
            var finalPanel=Plate("Return home",root.transform,Vector2.one*.5f,Vector2.zero,new Vector2(820,430));
            // The ending stays invisible and ignores input until Complete.
            ending=finalPanel.gameObject.AddComponent<CanvasGroup>();ending.alpha=0;ending.interactable=ending.blocksRaycasts=false;
            Label("Final chapter",finalPanel,Vector2.one*.5f,new Vector2(0,152),new Vector2(720,32),17,Amber,TextAlignmentOptions.Center).text="МИССИЯ ЛУНА  /  ФИНАЛ";
            Label("Final heading",finalPanel,Vector2.one*.5f,new Vector2(0,82),new Vector2(720,80),48,Cream,TextAlignmentOptions.Center).text="Курс на Землю";
            Label("Final message",finalPanel,Vector2.one*.5f,new Vector2(0,-6),new Vector2(700,90),23,Cream,TextAlignmentOptions.Center).text="Луна осталась позади.\nКорабль держит курс домой.";
            var menu=Box("Return to menu",finalPanel,Vector2.one*.5f,new Vector2(0,-130),new Vector2(660,72),new Color32(37,66,77,255));
            // Box turns raycasting off, so it is turned back on here to make the button clickable.
            menu.raycastTarget=true;
            menuButton=menu.gameObject.AddComponent<Button>();
            menuButton.targetGraphic=menu;
            var colors=menuButton.colors;
            colors.highlightedColor=new Color(1,.75f,.4f);
            colors.selectedColor=colors.highlightedColor;
            menuButton.colors=colors;
            menuButton.onClick.AddListener(ReturnToMenu);
            Label("Menu label",menu.transform,Vector2.one*.5f,Vector2.zero,new Vector2(630,60),25,Cream,TextAlignmentOptions.Center).text="Вернуться в меню";
        }

        /// <summary>
        /// Resets time scale and audio pause in case a pause left them set, then loads the menu
        /// scene by name.
        /// </summary>
        void ReturnToMenu()
        {
            Time.timeScale=1f;
            AudioListener.pause=false;
            SceneManager.LoadScene("Main Menu");
        }

        /// <summary>
        /// Creates a dark plate that does not block input and returns its RectTransform as a parent
        /// for labels.
        /// </summary>
        RectTransform Plate(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size)
        {
            var root = new GameObject(name,typeof(RectTransform),typeof(HudPlateGraphic));
            var rect = Place(root,parent,anchor,position,size);
            var plate = root.GetComponent<HudPlateGraphic>();
            plate.color=new Color32(12,27,35,242); plate.raycastTarget=false;
            return rect;
        }

        Image Box(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size, Color color)
        {
            var root = new GameObject(name,typeof(RectTransform),typeof(Image));
            Place(root,parent,anchor,position,size);
            var image=root.GetComponent<Image>(); image.color=color; image.raycastTarget=false;
            return image;
        }

        /// <summary>
        /// For edge anchors the pivot moves to that edge, so the offset is measured from the screen
        /// side; the font is taken from director.status.
        /// </summary>
        TextMeshProUGUI Label(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size, int pointSize, Color color, TextAlignmentOptions alignment)
        {
            var root = new GameObject(name,typeof(RectTransform),typeof(TextMeshProUGUI));
            var rect = Place(root,parent,anchor,position,size);
            if(anchor.x==0) rect.pivot=new Vector2(0,.5f);
            if(anchor.x==1) rect.pivot=new Vector2(1,.5f);
            var text=root.GetComponent<TextMeshProUGUI>(); text.font=director.status.font; text.fontSize=pointSize; text.color=color; text.alignment=alignment;
            text.textWrappingMode=TextWrappingModes.Normal; text.overflowMode=TextOverflowModes.Overflow; text.raycastTarget=false;
            return text;
        }

        /// <summary>
        /// Both anchors are set to one point, so sizeDelta is the element's actual size.
        /// </summary>
        static RectTransform Place(GameObject go, Transform parent, Vector2 anchor, Vector2 position, Vector2 size)
        {
            var rect=go.GetComponent<RectTransform>(); rect.SetParent(parent,false);
            rect.anchorMin=rect.anchorMax=anchor; rect.anchoredPosition=position; rect.sizeDelta=size;
            return rect;
        }
        static void Stretch(RectTransform rect) { rect.anchorMin=Vector2.zero; rect.anchorMax=Vector2.one; rect.offsetMin=rect.offsetMax=Vector2.zero; }

        /// <summary>
        /// The dust clone is not a child of this object, so it is destroyed here; fog is restored
        /// only if the sequence started and this object is in the active scene.
        /// </summary>
        void OnDestroy()
        {
            if(launchDust) Destroy(launchDust.gameObject);
            if(Active && gameObject.scene==UnityEngine.SceneManagement.SceneManager.GetActiveScene()) RenderSettings.fog=originalFog;
        }
    }
}
