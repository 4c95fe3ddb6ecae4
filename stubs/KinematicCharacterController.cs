// Stand-in for the KinematicCharacterController library that the game ships, which no registry
// serves here. The motor keeps its values; the two methods that a MonoMod Hook may wrap run those
// hooks through HookDispatch.
using System.Reflection;
using MonoMod.RuntimeDetour;
using UnityEngine;

namespace KinematicCharacterController
{
    public enum StepHandlingMethod { None, Standard, Extra }

    public struct CharacterGroundingReport
    {
        public bool IsStableOnGround;
    }

    public class KinematicCharacterMotor : MonoBehaviour
    {
        delegate Vector3 ObstructionNormal(KinematicCharacterMotor self, Vector3 hitNormal, bool stableOnHit);
        delegate void VelocityProjection(KinematicCharacterMotor self, ref Vector3 velocity, Vector3 obstructionNormal, bool stableOnHit);

        public Vector3 CharacterUp = Vector3.up;
        public float MaxStableSlopeAngle = 60f;
        public StepHandlingMethod StepHandling = StepHandlingMethod.Standard;
        public Vector3 BaseVelocity;
        public CharacterGroundingReport GroundingStatus;
        public CharacterGroundingReport LastGroundingStatus;
        public bool mustUnground;

        public bool MustUnground() => mustUnground;

        /// A stable hit gives the ground's up; otherwise the hit's own normal.
        public Vector3 GetObstructionNormal(Vector3 hitNormal, bool stableOnHit) =>
            HookDispatch.Chain<ObstructionNormal>(MethodBase.GetCurrentMethod(), (self, normal, stable) => stable ? self.CharacterUp : normal.normalized)(this, hitNormal, stableOnHit);

        /// Removes the part of the velocity that goes into the obstruction.
        public void HandleVelocityProjection(ref Vector3 velocity, Vector3 obstructionNormal, bool stableOnHit) =>
            HookDispatch.Chain<VelocityProjection>(MethodBase.GetCurrentMethod(), (KinematicCharacterMotor self, ref Vector3 v, Vector3 normal, bool stable) =>
            {
                var into = Vector3.Dot(v, normal);
                if (into < 0f) v -= normal * into;
            })(this, ref velocity, obstructionNormal, stableOnHit);
    }
}
