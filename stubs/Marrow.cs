// Stand-in for the game's rig, combat and avatar types (Il2CppSLZ.*): not the game. They hold the
// state the host sets; methods the mod patches are real methods with bodies that the host calls as
// the game would.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig { get; set; }
        public OpenControllerRig ControllerRig { get; set; }
        public RemapRig remapHeptaRig { get; set; }
        public Health health { get; set; }
        public Il2CppSLZ.VRMK.Avatar avatar { get; set; }
        public string avatarID { get; set; } = "";
        /// <summary>Installs the avatar; the game refuses a dead one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SwitchAvatar(Il2CppSLZ.VRMK.Avatar newAvatar)
        {
            if (newAvatar == null) return false;
            avatar = newAvatar;
            avatarID = newAvatar.name;
            return true;
        }
        /// <summary>The rig's physics pass: the physics rig steps, then its late pass runs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            if (physicsRig == null || physicsRig.shutdown) return;
            physicsRig.OnFixedUpdate(Time.fixedDeltaTime);
            physicsRig.OnAfterFixedUpdate();
        }
    }

    public class PhysGrounder : MonoBehaviour { public bool isGrounded { get; set; } = true; }

    public class PhysicsRig : MonoBehaviour
    {
        public PhysTorso torso { get; set; }
        public Hand leftHand { get; set; }
        public Hand rightHand { get; set; }
        public PhysLimb legLf { get; set; }
        public PhysLimb legRt { get; set; }
        public Rigidbody rbFeet { get; set; }
        public Rigidbody rbKnee { get; set; }
        public PhysGrounder physG { get; set; }
        public SphereCollider _football { get; set; }
        public Collider _kneeFender { get; set; }
        public Collider kneePelvisCol { get; set; }
        public ConfigurableJoint kneePelvisJoint { get; set; }
        public ConfigurableJoint _feetKneeJoint { get; set; }
        public Servo _kneePelServo { get; set; }
        public Servo _kneeHeadServo { get; set; }
        public Servo _kneeChestServo { get; set; }
        public Il2CppReferenceArray<CollisionCollector> _collisionCollectors { get; set; }
        public Vector3 groundVelocity { get; set; }
        public float pelvisHeightMult { get; set; } = 1f;
        public bool shutdown { get; set; }
        public bool _legsKinematic { get; set; }
        /// <summary>True while the game's own ragdoll holds the body.</summary>
        public bool ragdolled { get; private set; }
        /// <summary>The feet velocity the locomotion last asked for, after any patch.</summary>
        public Vector3 LastFeetVelocity { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)] public void RagdollRig() { ragdolled = true; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void UnRagdollRig() { ragdolled = false; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ShutdownRig() { shutdown = true; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void PhysicalLegs() { _legsKinematic = false; }
        /// <summary>Moves the whole body and stops it, as a level spawn or warp does.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Teleport(Vector3 position, bool zeroVelocity = true)
        {
            foreach (var body in transform.GetComponentsInChildren<Rigidbody>(true))
            {
                body.position += position - transform.position;
                if (zeroVelocity) body.velocity = Vector3.zero;
            }
            transform.position = position;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyFeetForce(Vector3 velocity, Vector3 acceleration)
        {
            LastFeetVelocity = velocity;
            if (rbFeet != null && !ragdolled) rbFeet.AddForce(acceleration, ForceMode.Acceleration);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckDoubleJump(float jumpCharge, float jumpTime) => physG != null && physG.isGrounded && jumpCharge > 0f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFixedUpdate(float deltaTime)
        {
            // Locomotion: the stick's forward input drives the feet at up to 2 m/s.
            Vector2 stick = GetComponentInParent<RigManager>()?.remapHeptaRig?.LastMovement ?? Vector2.zero;
            var move = new Vector3(stick.x, 0, stick.y);
            ApplyFeetForce(move * 2f, move * 4f);
            leftHand?.physHand?.FixedUpdateArm(leftHand.transform.position, leftHand.transform.rotation, leftHand.physHand._wristServo?.joint, deltaTime, false, false);
            rightHand?.physHand?.FixedUpdateArm(rightHand.transform.position, rightHand.transform.rotation, rightHand.physHand._wristServo?.joint, deltaTime, false, false);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnAfterFixedUpdate() { }
    }

    public class PhysTorso : MonoBehaviour
    {
        public Rigidbody rbPelvis { get; set; }
        public Rigidbody rbChest { get; set; }
        public Rigidbody rbHead { get; set; }
        public Servo _headChestServo { get; set; }
        public Servo _headPelServo { get; set; }
        public Servo _chestPelServo { get; set; }
        public Servo _headNeckServo { get; set; }
        public Servo _neckChestServo { get; set; }
        public Servo _chestSpineServo { get; set; }
        public Servo _spinePelServo { get; set; }
    }

    public class PhysLimb : MonoBehaviour
    {
        public Rigidbody rbUpper { get; set; }
        public Rigidbody rbLower { get; set; }
        public Rigidbody rbEnd { get; set; }
        public Servo upperServo { get; set; }
        public Servo lowerServo { get; set; }
        public Servo endServo { get; set; }
        public Servo endBaseServo { get; set; }
    }

    public class Servo : MonoBehaviour { public ConfigurableJoint joint { get; set; } }

    public class PhysHand : MonoBehaviour
    {
        public Rigidbody rbHand { get; set; }
        public Rigidbody rbLower { get; set; }
        public Rigidbody rbUpper { get; set; }
        public float handSupported { get; set; }
        public Servo _wristServo { get; set; }
        public Servo _elbowServo { get; set; }
        public Servo _shoulderServo { get; set; }
        public Servo _handChestServo { get; set; }
        public Servo _supportHandServo { get; set; }
        /// <summary>The arm target and force the game last applied, after any patch.</summary>
        public Quaternion LastAim { get; private set; } = Quaternion.identity;
        public float LastForce { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdateArm(Vector3 targetPosition, Quaternion targetRotation, ConfigurableJoint joint, float deltaTime, bool kinematic, bool locked)
        {
            LastAim = targetRotation;
            ApplyForce(targetPosition, 1f, joint, false);
        }
        /// <summary>
        /// Only the strength is recorded here and no force reaches a joint, unlike the game, where
        /// this call drives the arm toward its target.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyForce(Vector3 target, float strength, ConfigurableJoint joint, bool kinematic) { LastForce = strength; }
    }

    public class Hand : MonoBehaviour
    {
        public PhysHand physHand { get; set; }
        public GameObject m_CurrentAttachedGO { get; set; }
        public Transform GetControllerHandleTransform(bool useGrip) => transform;
    }

    public class BaseController : MonoBehaviour { }

    public class OpenControllerRig : MonoBehaviour
    {
        public Transform headset { get; set; }
        public Il2CppReferenceArray<Camera> cameras { get; set; }
    }

    public class RemapRig : MonoBehaviour
    {
        /// <summary>The locomotion input the rig last accepted, after any patch.</summary>
        public Vector2 LastMovement { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyMovement(Vector2 axis, bool run, float deltaTime) => LastMovement = axis;
    }

    public class ImpactProperties : MonoBehaviour { }

    public class CollisionCollector : MonoBehaviour
    {
        /// <summary>
        /// The body is empty in this stub, so a collision has effect only through patches on this
        /// method, not through the game's own contact handling.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CollectCollision(Collision collision, ImpactProperties properties, bool isEnter) { }
    }

    public class Health : MonoBehaviour
    {
        public float curr_Health { get; set; } = 100f;
        public float max_Health { get; set; } = 100f;
        public RigManager _rigManager { get; set; }
    }

    public class PlayerDamageReceiver : MonoBehaviour
    {
        public enum BodyPart
        {
            HeadMouth, HeadEars, ChestSpine, ChestStomach, Pelvis, ShoulderL, ShoulderR, ArmUpperL, ArmUpperR,
            ArmLowerL, ArmLowerR, HandL, HandR, LegUpperL, LegUpperR, LegLowerL, LegLowerR, FootL, FootR,
        }
        public Health health { get; set; }
        public BodyPart bodyPart { get; set; }
        /// <summary>Takes the attack's damage off the player's health.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Il2CppSLZ.Marrow.Combat.Attack attack)
        {
            if (health != null && attack != null) health.curr_Health = Math.Max(0f, health.curr_Health - attack.damage);
        }
    }

    public class Gun : MonoBehaviour
    {
        public Transform firePointTransform { get; set; }
        public float muzzleVelocity { get; set; } = 300f;
        public int ShotsFired { get; private set; }
        /// <summary>
        /// Only the shot count changes here, whereas the game's gun fires its round and plays its
        /// effects in this call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnFire() => ShotsFired++;
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    [Flags]
    public enum AttackType { None = 0, Piercing = 1, Blunt = 2, Slicing = 4, Stabbing = 8, Fire = 16, Ice = 32, Electric = 64, Explosive = 128 }
    public class Attack : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public float damage { get; set; }
        public Vector3 direction { get; set; }
        public AttackType attackType { get; set; }
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class SimpleExplosionForce : MonoBehaviour
    {
        public float radius { get; set; } = 5f;
        public float power { get; set; } = 1f;
        /// <summary>Pushes every body in reach away from the centre, weaker with distance.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
            foreach (var collider in Physics.Colliders)
            {
                var body = collider != null ? collider.attachedRigidbody : null;
                if (body == null) continue;
                Vector3 away = body.position - transform.position;
                if (away.magnitude > radius) continue;
                body.AddForce(away.normalized * power * (1f - away.magnitude / radius), ForceMode.Impulse);
            }
        }
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour { }
}
