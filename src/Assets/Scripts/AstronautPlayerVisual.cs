/*
 * Drives the player's astronaut model and camera. Begin fits the rig to the CharacterController
 * and reads jump and walk clip lengths. Animate, given each step's displacement, picks among Idle,
 * Walk, Jump, Float and Land and computes the camera bob. LateUpdate then places the camera at the
 * eye or behind it, toggled with V. SitInRover turns the Animator off and bends limb bones into a
 * seated pose, saving their local rotations so StandFromRover can put them back.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MissionMoon
{
    public sealed class AstronautPlayerVisual : MonoBehaviour
    {
        /// <summary>
        /// Hashed parameter IDs that the assigned Animator controller must define.
        /// </summary>
        private static readonly int JumpRate = Animator.StringToHash("JumpRate");
        private static readonly int GaitRate = Animator.StringToHash("GaitRate");
        private static readonly int MoveX = Animator.StringToHash("MoveX");
        private static readonly int MoveY = Animator.StringToHash("MoveY");
        public Animator animator;
        public Transform eye;
        public Camera view;
        public SkinnedMeshRenderer body;
        public float landingDuration;
        private string state;
        private float landingRemaining;
        private float jumpClipDuration, jumpTimeRemaining, gaitReferenceSpeed;
        private float cameraStep, cameraWalkBlend, cameraKick;
        private Vector3 cameraMotion;
        private bool thirdPerson, sitting;
        private Transform seatHips;
        /// <summary>
        /// Frame on which ForceFirstPerson ran. LateUpdate ignores V on that frame so the forced
        /// view is not immediately toggled away.
        /// </summary>
        private int forcedFirstPersonFrame=-1;
        public bool IsFirstPerson=>!thirdPerson;
        public bool IsSeated=>sitting;
        /// <summary>
        /// Local rotations of the bones changed by the seated pose, restored by StandFromRover.
        /// </summary>
        private readonly Dictionary<Transform,Quaternion> standingPose=new Dictionary<Transform,Quaternion>();

        public void Begin(CharacterController controller)
        {
            // Restores the standing bones before the animator is re-enabled.
            if (sitting) StandFromRover();
            animator.enabled=true;
            // The rig is scaled against a 1.95 m reference: a 1.8 m controller gives about 0.923.
            // It is then lowered so its feet sit at the capsule bottom.
            animator.transform.localScale=Vector3.one*(controller.height/1.95f);
            animator.transform.localPosition=Vector3.up*(controller.center.y-controller.height*.5f);
            animator.gameObject.SetActive(true);
            thirdPerson=false;
            body.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            landingRemaining = 0f;
            state = null;
            cameraStep=cameraWalkBlend=cameraKick=0f;
            cameraMotion=Vector3.zero;
            foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
            {
                // Clips are matched by name suffix. Without a match, jumpClipDuration keeps its
                // previous value, which is zero initially.
                if (clip.name.EndsWith("|Jump", System.StringComparison.Ordinal)) jumpClipDuration=clip.length;
                if (clip.name.EndsWith("|Walk", System.StringComparison.Ordinal))
                    gaitReferenceSpeed=.58f*animator.transform.localScale.x/(.5f*clip.length);
            }
            Play("Idle");
        }

        public void SitInRover(Transform seat)
        {
            sitting=true;thirdPerson=true;body.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;
            animator.enabled=false;
            Transform[] bones=animator.GetComponentsInChildren<Transform>(true);
            Transform Bone(string name)=>System.Array.Find(bones,t=>t.name==name);
            void Aim(string from,string to,Vector3 direction)
            {
                Transform f=Bone(from),t=Bone(to);
                if(!f||!t)return;
                standingPose[f]=f.localRotation;
                // Rotates bone f so the line to its child t points along direction, given in this
                // object's local space.
                f.rotation=Quaternion.FromToRotation(t.position-f.position,transform.TransformDirection(direction))*f.rotation;
            }
            seatHips=Bone("Hips");
            // Aligning first makes the local aim directions resolve against the seat's
            // orientation.
            AlignRoverSeat(seat);
            foreach(string side in new[]{".L",".R"})
            {
                float outward=side==".L"?-1f:1f;
                Transform foot=Bone("Foot"+side);
                // The foot's world rotation is saved and reapplied after the leg bones turn, so it
                // does not inherit the knee bend.
                Quaternion footPose=foot?foot.rotation:Quaternion.identity;
                if(foot)standingPose[foot]=foot.localRotation;
                Aim("UpperLeg"+side,"LowerLeg"+side,new Vector3(outward*.12f,-.22f,1f));
                Aim("LowerLeg"+side,"Foot"+side,new Vector3(0f,-1f,.16f));
                if(foot)foot.rotation=footPose;
                Aim("UpperArm"+side,"Forearm"+side,new Vector3(outward*.16f,-.68f,.72f));
                Aim("Forearm"+side,"Hand"+side,new Vector3(0f,.13f,1f));
            }
            AlignRoverSeat(seat); // place the pelvis after the limb IK moved the bones
        }
        public void AlignRoverSeat(Transform seat)
        {
            transform.SetPositionAndRotation(seat.position,seat.rotation);
            // Shifts the whole body so the hips, not the root, land on the seat.
            if(seatHips)transform.position+=seat.position-seatHips.position;
        }
        public void StandFromRover()
        {
            foreach(KeyValuePair<Transform,Quaternion> bone in standingPose)bone.Key.localRotation=bone.Value;
            standingPose.Clear();sitting=false;seatHips=null;animator.enabled=true;
        }
        public void End()
        {
            animator.gameObject.SetActive(false);
            // Clears the bob offset left on the eye-parented camera.
            if (view.transform.parent == eye) view.transform.localPosition = Vector3.zero;
        }
        public void ForceFirstPerson()
        {
            thirdPerson=false;forcedFirstPersonFrame=Time.frameCount;
            if(!sitting&&body)body.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            if(!sitting&&view&&view.transform.parent==eye)view.transform.localPosition=cameraMotion;
        }

        public void Animate(float jumpFlightTime, bool wasGrounded, bool grounded, Vector2 movement, float deltaTime, bool thrusting)
        {
            if (!animator.gameObject.activeSelf) return;
            // movement is this step's displacement, so dividing by deltaTime gives speed.
            float speed=deltaTime>0?movement.magnitude/deltaTime:0;
            cameraStep+=movement.magnitude*6f;
            // Bob blend reaches full strength at 2.2 m/s on the ground and eases at 7 units per
            // second.
            cameraWalkBlend=Mathf.MoveTowards(cameraWalkBlend,grounded&&jumpFlightTime<=0f?Mathf.Clamp01(speed/2.2f):0f,deltaTime*7f);
            // Kicks the camera up at jump start and down on touchdown, then relaxes it at 0.19 per
            // second, so the −0.048 landing dip fades in about 0.25 s.
            if(jumpFlightTime>0f)cameraKick=.028f;
            else if(!wasGrounded&&grounded)cameraKick=-.048f;
            else cameraKick=Mathf.MoveTowards(cameraKick,0f,deltaTime*.19f);
            // Side sway at the step phase, vertical bob at twice that frequency.
            cameraMotion=new Vector3(Mathf.Sin(cameraStep)*.012f*cameraWalkBlend,
                Mathf.Cos(cameraStep*2f)*.014f*cameraWalkBlend+cameraKick,0f);
            if (jumpFlightTime > 0f)
            {
                landingRemaining = 0f;
                jumpTimeRemaining=jumpFlightTime;
                // Stretches the jump clip over the flight: a 1 s clip with a 2 s flight plays at
                // rate 0.5.
                animator.SetFloat(JumpRate,jumpClipDuration/jumpFlightTime);
                Play("Jump");
                return;
            }
            if (!grounded)
            {
                jumpTimeRemaining-=deltaTime;
                // Jump holds until its predicted flight time runs out. Thrusting, or leaving the
                // ground without a jump, switches to Float.
                if(thrusting||state!="Jump"||jumpTimeRemaining<=0f)Play("Float");
                return;
            }
            if (!wasGrounded)
            {
                landingRemaining = landingDuration;
                Play("Land");
                return;
            }
            landingRemaining -= deltaTime;
            // Walking can start only after the first 0.065 s of a landing.
            if (speed > .08f && landingRemaining <= landingDuration - .065f)
            {
                Vector2 gait=movement.normalized;
                // 0 for pure forward or back, 1 for a pure strafe, 0.5 on a diagonal.
                float sideward=Mathf.Abs(gait.x)/(Mathf.Abs(gait.x)+Mathf.Abs(gait.y));
                // Reference gait speed is 0.58 forward, 0.46 backward and 0.32 sideways, blended
                // by the sideward fraction.
                float referenceSpeed=Mathf.Lerp(gait.y<0?.46f:.58f,.32f,sideward);
                float rate=speed/Mathf.Max(.1f,gaitReferenceSpeed*referenceSpeed/.58f);
                // Parameters snap on entering Walk and are damped while already walking.
                float smooth=state=="Walk"?.06f:0f;
                animator.SetFloat(GaitRate,rate,smooth,deltaTime);
                animator.SetFloat(MoveX,gait.x,smooth,deltaTime);
                animator.SetFloat(MoveY,gait.y,smooth,deltaTime);
                Play("Walk");
            }
            else if (landingRemaining <= 0f) Play("Idle");
        }

        private void Play(string next)
        {
            // A crossfade starts only on a state change, so repeated calls each frame do not
            // restart the clip.
            if (state == next) return;
            state = next;
            animator.CrossFadeInFixedTime(next, next == "Land" ? 0.07f : 0.12f);
        }

        private void LateUpdate()
        {
            if(PauseMenu.BlocksGameplayInput)return;
            if(sitting||!animator.gameObject.activeSelf||view.transform.parent!=eye)return;
            // V toggles the view only while the window is focused and a keyboard exists.
            if(Time.frameCount!=forcedFirstPersonFrame&&Application.isFocused&&Keyboard.current!=null&&Keyboard.current.vKey.wasPressedThisFrame)
                thirdPerson=!thirdPerson;
            body.shadowCastingMode=thirdPerson?UnityEngine.Rendering.ShadowCastingMode.On:UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            if(!thirdPerson){view.transform.localPosition=cameraMotion;return;}
            view.transform.localRotation=Quaternion.identity;
            float distance=3f;
            // Sphere cast backward from the eye, ignoring hits on this body's own children. The
            // camera keeps an 8 cm margin from the nearest hit.
            foreach(RaycastHit hit in Physics.SphereCastAll(eye.position,.12f,-eye.forward,3f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore))
                if(!hit.transform.IsChildOf(transform))distance=Mathf.Min(distance,Mathf.Max(0f,hit.distance-.08f));
            // Bob is scaled to 72% behind the head and fades as the camera closes within 0.65 m.
            view.transform.localPosition=Vector3.back*distance+cameraMotion*(.72f*Mathf.Clamp01(distance/.65f));
            // When the camera is that close, the body mesh is hidden from view but still casts
            // shadows.
            if(distance<.65f)body.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
        }
    }
}
