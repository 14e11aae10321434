/*
 * Turns sim player state into game-side effects: AfterTick plays dodge or jump effects once when
 * an action starts, and Feet watches the shown foot bones for a lift followed by a plant to fire a
 * footstep. Footsteps go through the private FootStep.OnFoot by reflection, with the character's
 * running and walking flags set to match the sim for the call and then restored. Silence zeroes
 * the animator speed parameters.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using CaldeNia.Anim;
using CaldeNia.Sim;

namespace CaldeNia
{
    public class Steps
    {
        private static readonly int ForwardSpeed = ZSyncAnimation.GetHash("forward_speed");
        private static readonly int SidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");
        private static readonly MethodInfo OnFoot =
            AccessTools.Method(typeof(FootStep), "OnFoot", new[] { typeof(Transform) });
        private static readonly AccessTools.FieldRef<Character, bool> Running =
            RhSafe.FieldRef<Character, bool>("m_running");
        private static readonly AccessTools.FieldRef<Character, bool> Walking =
            RhSafe.FieldRef<Character, bool>("m_walking");

        private readonly Player _vp;
        private readonly Transform[] _feet = new Transform[2];
        private readonly FootStep _footStep;
        private readonly float[] _rest = new float[2];
        private readonly bool[] _lifted = new bool[2];
        private readonly ZSyncAnimation _zanim;
        private readonly int[] _erFeet;

        private StateKind _lastState;
        private ActionId _lastAct;
        private float _lastF;

        private const float LIFT = 0.06f;
        private const float PLANT = 0.025f;
        public enum Started { None, Jump, Dodge }
        public string Last = "";

        public Steps(Player vp, Clips clips)
        {
            _vp = vp;
            _footStep = vp.GetComponent<FootStep>();
            _zanim = Traverse.Create(vp).Field("m_zanim").GetValue<ZSyncAnimation>();
            _erFeet = new[] { clips.Bone("L_Foot"), clips.Bone("R_Foot") };
            // Rest-pose height of each foot bone, used as the baseline for lift detection; 0 when
            // the bone is missing.
            for (int i = 0; i < 2; i++) _rest[i] = _erFeet[i] >= 0 ? clips.Rest.Pos[_erFeet[i]].y : 0;
            if (_footStep != null)
                foreach (Transform f in _footStep.m_feet)
                {
                    if (f == null) continue;
                    // A foot whose name contains "Left" or starts with "L" goes to slot 0, any
                    // other to slot 1, matching the L_Foot/R_Foot order of _erFeet.
                    _feet[f.name.Contains("Left") || f.name.StartsWith("L") ? 0 : 1] = f;
                }
        }

        public void Silence()
        {
            if (_zanim != null)
            {
                _zanim.SetFloat(ForwardSpeed, 0f);
                _zanim.SetFloat(SidewaySpeed, 0f);
            }
        }

        public Started AfterTick(Sim.Player p)
        {
            Started s = Started.None;
            bool act = p.State == StateKind.Act;
            // An action counts as started on entering Act, on a change of action id, or when its
            // frame count goes back, as when the same action restarts.
            if (act && (_lastState != StateKind.Act || !p.Act.Id.Equals(_lastAct) || p.Act.F < _lastF))
            {
                ActionTag tag = p.Act.Id.Tag;
                // Relies on ActionTag ordering: every tag up to Backstep counts as a dodge.
                if (tag <= ActionTag.Backstep)
                {
                    _vp.m_dodgeEffects.Create(_vp.transform.position, Quaternion.identity,
                        _vp.transform, 1f, -1, _vp.GetZDOID());
                    Last = "dodge";
                    s = Started.Dodge;
                }
                else if (tag == ActionTag.Jump)
                {
                    _vp.m_jumpEffects.Create(_vp.transform.position, _vp.transform.rotation,
                        _vp.transform, 1f, -1, _vp.GetZDOID());
                    Last = "jump";
                    s = Started.Jump;
                }
            }
            _lastState = p.State;
            // The last action is recorded only in Act, so leaving and re-entering the same action
            // still counts as a new start.
            if (act) { _lastAct = p.Act.Id; _lastF = p.Act.F; }
            return s;
        }

        public void Feet(Sim.Player p, ErPose shown, float speed)
        {
            bool onFoot = !p.Airborne() && p.State != StateKind.Air && p.State != StateKind.Dead;
            for (int i = 0; i < 2; i++)
            {
                if (_erFeet[i] < 0) continue;
                float rel = shown.Pos[_erFeet[i]].y - _rest[i];
                // Hysteresis: a foot counts as lifted above 0.06 and planted only once back under
                // 0.025, so jitter between the two fires no extra steps.
                if (rel > LIFT) _lifted[i] = true;
                else if (_lifted[i] && rel < PLANT)
                {
                    _lifted[i] = false;
                    if (onFoot && speed > 0.3f) Step(p, i, speed);
                }
            }
        }

        private void Step(Sim.Player p, int side, float speed)
        {
            if (_footStep == null || OnFoot == null) return;
            bool wasRun = Running(_vp), wasWalk = Walking(_vp);
            // Walking means not sprinting and no faster than WALK_SPEED + 0.3.
            bool walk = !p.Sprinting && speed <= ErData.WALK_SPEED + 0.3f;
            Running(_vp) = p.Sprinting;
            Walking(_vp) = walk;
            Last = p.Sprinting ? "run step" : walk ? "walk step" : "step";
            // Falls back to the player's own transform when that foot was not found; the finally
            // block restores both flags even if Invoke throws.
            try { OnFoot.Invoke(_footStep, new object[] { _feet[side] != null ? _feet[side] : _vp.transform }); }
            finally { Running(_vp) = wasRun; Walking(_vp) = wasWalk; }
        }
    }
}
