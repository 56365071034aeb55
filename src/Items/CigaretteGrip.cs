/*
 * Places a cigarette between the index and middle fingers of a rigged right hand, using a pinch
 * point on each finger to set its position and orientation. Place rebinds the finger bones
 * whenever it receives a different holder. It leaves the cigarette where it is if any bone is
 * missing or the two fingers give no stable plane.
 */
using UnityEngine;

namespace LethalSmoking.Items
{
    internal struct CigaretteGrip
    {
        /// <summary>
        /// Fraction of each finger segment, measured from the joint toward the tip, where the pinch
        /// point sits.
        /// </summary>
        internal const float PinchFraction = .32f;
        private const float GripToCenter = .070875004f;
        private Transform holder, indexJoint, indexTip, middleJoint, middleTip;

        internal void Place(Transform cigarette, Transform handHolder)
        {
            if (holder != handHolder) Bind(handHolder);
            if (!indexJoint || !middleJoint || !indexTip || !middleTip) return;

            Vector3 indexAxis = indexTip.position - indexJoint.position;
            Vector3 middleAxis = middleTip.position - middleJoint.position;
            Vector3 indexPinch = indexJoint.position + indexAxis * PinchFraction;
            Vector3 middlePinch = middleJoint.position + middleAxis * PinchFraction;
            Vector3 cigaretteAxis = (indexPinch - middlePinch).normalized;
            Vector3 fingerAxis = (indexAxis.normalized + middleAxis.normalized).normalized;
            Vector3 normal = Vector3.Cross(cigaretteAxis, fingerAxis);
            // Both axes are unit vectors, so this rejects angles whose sine is under .2, where the
            // cross product is too short to give a reliable normal.
            if (normal.sqrMagnitude < .04f) return;
            normal.Normalize();
            // The normal is flipped to face the holder's forward, so the centre offset below lands
            // on the same side of the hand every frame.
            if (Vector3.Dot(normal, holder.forward) < 0f) normal = -normal;
            Vector3 burnAxis = Vector3.Cross(cigaretteAxis, normal);
            cigarette.SetPositionAndRotation(
                (indexPinch + middlePinch) * .5f + normal * GripToCenter,
                Quaternion.LookRotation(burnAxis, normal));
        }

        private void Bind(Transform handHolder)
        {
            holder = handHolder;
            // Bones are looked up under the holder's parent. A missing bone leaves its field null,
            // and Place then returns early.
            Transform role = holder.parent;
            indexJoint = role ? role.Find("finger2.R/finger2.R.001") : null;
            middleJoint = role ? role.Find("finger3.R/finger3.R.001") : null;
            indexTip = indexJoint ? indexJoint.Find("finger2.R.001_end") : null;
            middleTip = middleJoint ? middleJoint.Find("finger3.R.001_end") : null;
        }
    }
}
