// Stand-in for the game (namespace FistVR), which cannot be had here. It holds only the members that
// the scripts in src/ call, written from those callers; sounds are written to the console.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRViveHand : MonoBehaviour { }

    public class FVRInteractiveObject : MonoBehaviour
    {
        /// <summary>The hand holding this object, or null.</summary>
        public FVRViveHand m_hand;

        public virtual void Awake() { }

        /// <summary>Called when a hand taps this object.</summary>
        public virtual void SimpleInteraction(FVRViveHand hand) { }

        /// <summary>Lets go of this object from the hand holding it.</summary>
        public virtual void ForceBreakInteraction() { m_hand = null; }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum Axis { X, Y, Z }

        public enum InterpStyle { Translate, Rotation }

        /// <summary>Sets one local axis of the piece's position, or of its Euler rotation, to the value.</summary>
        public void SetAnimatedComponent(Transform t, float val, InterpStyle interp, Axis axis)
        {
            Vector3 v = interp == InterpStyle.Rotation ? t.localRotation.eulerAngles : t.localPosition;
            if (axis == Axis.X) v.x = val;
            else if (axis == Axis.Y) v.y = val;
            else v.z = val;
            if (interp == InterpStyle.Rotation) t.localRotation = Quaternion.Euler(v);
            else t.localPosition = v;
        }
    }

    public enum FirearmAudioEventType { FireSelector }

    public class ClosedBoltWeapon : FVRPhysicalObject
    {
        public enum FireSelectorModeType { Safe, Single, FullAuto }

        public class FireSelectorMode
        {
            public FireSelectorModeType ModeType;
            public float SelectorPosition;
        }

        public FireSelectorMode[] FireSelector_Modes;
        public ClosedBolt Bolt;

        /// <summary>The mode in use; the weapon's own selector changes it too.</summary>
        public int FireSelectorModeIndex;

        /// <summary>Applies the "FireSelectorState" entry, a mode index.</summary>
        public void ConfigureFromFlagDic(Dictionary<string, string> f)
        {
            string value;
            int index;
            if (f.TryGetValue("FireSelectorState", out value) && int.TryParse(value, out index)
                && index >= 0 && index < FireSelector_Modes.Length)
            {
                FireSelectorModeIndex = index;
            }
        }

        /// <summary>This stand-in fires no bursts, so there is no burst count to reset.</summary>
        public void ResetCamBurst() { }

        public void PlayAudioEvent(FirearmAudioEventType eType, float pitchmod)
        {
            Console.WriteLine("[Sound] " + eType + " on " + gameObject.name);
        }
    }

    public class ClosedBolt : FVRInteractiveObject
    {
        public bool UsesAKSafetyLock;

        /// <summary>The bolt travels along its local z, forward being the larger z.</summary>
        public Transform Point_Bolt_SafetyLock;

        public bool IsBoltForwardOfSafetyLock() { return transform.localPosition.z >= Point_Bolt_SafetyLock.localPosition.z; }
    }

    public class Handgun : FVRPhysicalObject
    {
        public bool HasTiltingBarrel = true;
        public FVRFireArmChamber Chamber;
        public FVRFireArmMagazine Magazine;
        public bool IsSlideLockExternalPushedUp;
        internal FVRFirearmMovingProxyRound Proxy;
        private bool m_isSlideCatchEngaged;

        /// <summary>Makes the proxy round, the direct child "m_proxyRound" that carries a round from the
        /// magazine to the chamber.</summary>
        public override void Awake()
        {
            base.Awake();
            GameObject proxy = new GameObject("m_proxyRound");
            proxy.transform.parent = transform;
            Proxy = proxy.AddComponent<FVRFirearmMovingProxyRound>();
            GameObject round = new GameObject("ProxyRound");
            round.transform.parent = proxy.transform;
            Proxy.ProxyRound = round.transform;
        }

        /// <summary>Pulls one round from the magazine into the proxy, when the proxy is empty.</summary>
        public void ExtractRound()
        {
            if (Proxy.IsFull || Magazine == null || !Magazine.HasARound()) return;
            Magazine.m_numRounds--;
            Proxy.IsFull = true;
        }

        /// <summary>Ejects the round in the chamber, which empties.</summary>
        public void EjectExtractedRound()
        {
            if (Chamber == null || !Chamber.IsFull) return;
            Console.WriteLine("[Handgun] Ejected " + (Chamber.IsSpent ? "spent case" : "live round"));
            Chamber.SetRound(null, false);
        }

        public void EngageSlideRelease() { m_isSlideCatchEngaged = true; }

        public void DropSlideRelease() { m_isSlideCatchEngaged = false; }

        public bool IsSlideCatchEngaged() { return m_isSlideCatchEngaged; }
    }

    public class HandgunSlide : FVRInteractiveObject
    {
        public enum SlidePos { Forward, Mid, Rear, LockedToRear }

        public Transform Point_Slide_Forward;
        public Transform Point_Slide_Rear;
        public bool HasLastRoundSlideHoldOpen = true;
        private Handgun m_handgun;
        private float m_slideSpeed;
        private float m_lastZ;

        /// <summary>The slide travels along its local z between the two points, forward being the larger z.</summary>
        public SlidePos CurPos
        {
            get
            {
                float p = Mathf.InverseLerp(Point_Slide_Forward.localPosition.z, Point_Slide_Rear.localPosition.z, transform.localPosition.z);
                return p <= 0.01f ? SlidePos.Forward : p < 0.5f ? SlidePos.Mid : p < 0.98f ? SlidePos.Rear : SlidePos.LockedToRear;
            }
        }

        /// <summary>Local z per second over the last frame; negative toward the rear.</summary>
        public float GetSlideSpeed() { return m_slideSpeed; }

        /// <summary>With no physics here, a knock only gives the slide a rearward speed until the next frame.</summary>
        public void KnockToRear() { m_slideSpeed = -1f; }

        public override void Awake()
        {
            base.Awake();
            m_handgun = GetComponentInParent<Handgun>();
            m_lastZ = transform.localPosition.z;
        }

        private void Update()
        {
            float z = transform.localPosition.z;
            m_slideSpeed = (z - m_lastZ) / Time.deltaTime;
            m_lastZ = z;

            // Going into battery, the slide feeds the round that the proxy holds into an empty chamber.
            if (CurPos == SlidePos.Forward && m_handgun.Proxy.IsFull && !m_handgun.Chamber.IsFull)
            {
                m_handgun.Chamber.SetRound(new FVRFireArmRound(), false);
                m_handgun.Proxy.IsFull = false;
            }
        }
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        public bool IsSpent;
        private FVRFireArmRound m_round;

        public bool IsFull { get { return m_round != null; } }

        public FVRFireArmRound GetRound() { return m_round; }

        /// <summary>Puts a live round in, or empties the chamber with null.</summary>
        public void SetRound(FVRFireArmRound round, bool animate)
        {
            m_round = round;
            IsSpent = false;
        }
    }

    public class FVRFireArmRound : MonoBehaviour { }

    public class FVRFireArmMagazine : MonoBehaviour
    {
        public int m_numRounds;

        public bool HasARound() { return m_numRounds > 0; }
    }

    public class FVRFirearmMovingProxyRound : MonoBehaviour
    {
        public bool IsFull;
        public Transform ProxyRound;
    }

    public class AudioEvent { }

    public static class SM
    {
        public static void PlayGenericSound(AudioEvent clipSet, Vector3 pos) { Console.WriteLine("[Sound] at " + pos); }
    }

    public class FVRFireArmAttachmentMount : MonoBehaviour { }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        /// <summary>The gun's mount this attachment sits on, or null.</summary>
        public FVRFireArmAttachmentMount curMount;
    }
}
