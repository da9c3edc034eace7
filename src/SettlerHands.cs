using UnityEngine;

namespace Innangard
{
    // The right hand's decisions about its tool.
    //
    // A settler that is asleep, seated at a meal, or has been off duty
    // for a while puts its equipped tool away; as soon as a duty comes
    // up (a fight, the alarm, fishing, a party on the road) it takes
    // the tool in hand again. Between passes it also clears back items
    // the settler's ZDO claims but the settler does not carry there.
    internal sealed class SettlerHands
    {
        private readonly SettlerController _s;

        // Off-duty continuously since when.
        private bool _offDuty;
        private float _offDutySince;
        private float _nextStow;
        private float _nextLog;

        // How long off duty before the tool is put away.
        private const float Settles = 2.5f;

        private float _nextBackAudit;

        internal SettlerHands(SettlerController settler) { _s = settler; }

        // Called from the social think with the state it observed:
        // true off duty, false on duty, null no information.
        internal void NoteThink(bool? offDuty)
        {
            // No information leaves both the state and its start time as they were.
            if (offDuty == null) return;
            bool off = offDuty.Value;
            // The start time is set only on the change to off, so repeated off notes keep the
            // first time.
            if (off && !_offDuty) _offDutySince = Time.time;
            _offDuty = off;
        }

        // Should the tool be away right now?
        internal bool WantAway
        {
            get
            {
                // A duty overrides sleep and meals.
                if (Duty() != null) return false;
                if (_s.Rest._sleeping || _s.Meals._mealSitting) return true;
                // Example: off duty since 10.0 s, the tool may go away from 12.5 s.
                return _offDuty && Time.time - _offDutySince >= Settles;
            }
        }

        // Is a tool currently hidden?
        internal bool Away
        {
            get
            {
                var body = _s._body;
                return body != null && (body.m_hiddenRightItem != null || body.m_hiddenLeftItem != null);
            }
        }

        private string Duty()
        {
            if (_s._ai != null && _s._ai.HasHostileTarget()) return "a fight";
            if (_s.SettlementAlertActive) return "the alarm";
            if (_s._castingLine) return "fishing";
            if (_s.RoadCrewOf != 0L || _s.CaravanOf != ZDOID.None) return "out with a party";
            return null;
        }

        // Owner only: take the tool in hand when it is wanted, put it
        // away once the settler has settled.
        internal void Maintain()
        {
            var body = _s._body;
            if (body == null || !_s.Valid || !_s._nview.IsOwner()) return;

            bool away = Away;
            bool want = WantAway;
            // Taking the tool in hand ends the pass, with no audit or stow this tick.
            if (away && !want) { TakeInHand(Duty() ?? "work"); return; }
            // While nothing is hidden, no back item recorded in the ZDO is one the settler
            // carries, so the audit runs only then.
            if (!away && Time.time >= _nextBackAudit)
            {
                _nextBackAudit = Time.time + 2f;
                ClearStaleBack(body);
            }

            // Nothing is stowed during an attack.
            if (!want || away || Time.time < _nextStow || body.InAttack()) return;
            if (body.m_rightItem == null && body.m_leftItem == null) return;
            // The 1 s pause is set before hiding, so a failed hide is retried a second later.
            _nextStow = Time.time + 1f;

            string what = Name(body.m_rightItem ?? body.m_leftItem);
            if (body.HideHandItems(false, true))
                Diagnostics.Log($"Innangard[equip]: {_s.PanelName} put its {what} on its back ({Why()})");
        }

        // Take the hidden tool in hand at once.
        internal void TakeInHand(string why)
        {
            var body = _s._body;
            if (body == null || !Away || !_s.Valid || !_s._nview.IsOwner()) return;

            // Forget the hidden items BEFORE the redraw.
            string what = Name(body.m_hiddenRightItem ?? body.m_hiddenLeftItem);
            body.m_hiddenRightItem = null;
            body.m_hiddenLeftItem = null;
            body.SetupVisEquipment(body.m_visEquipment, false);
            body.m_zanim?.SetTrigger("equip_hip");
            // Clearing _offDuty restarts the 2.5 s settle from the next off-duty note.
            _offDuty = false;
            _s.EquipNow();

            // Logged at most every two seconds for work, always for a duty.
            if (Time.time >= _nextLog || why != "work")
            {
                _nextLog = Time.time + 2f;
                Diagnostics.Log($"Innangard[equip]: {_s.PanelName} took its {what} in hand ({why})");
            }
        }

        // Clears back items recorded in the ZDO, which the settler does
        // not carry there.
        private void ClearStaleBack(Humanoid body)
        {
            var vis = body.m_visEquipment;
            var zdo = _s._nview.GetZDO();
            if (vis == null || zdo == null) return;
            if (zdo.GetInt(ZDOVars.s_rightBackItem, 0) == 0 &&
                zdo.GetInt(ZDOVars.s_leftBackItem, 0) == 0)
                return;

            vis.m_rightBackItem = 0;
            vis.m_leftBackItem = 0;
            zdo.Set(ZDOVars.s_rightBackItem, 0);
            zdo.Set(ZDOVars.s_leftBackItem, 0);
            Diagnostics.Log($"Innangard[equip]: {_s.PanelName} was drawn with something on its back it is not carrying there; back redrawn empty");
        }

        private string Why()
        {
            // Sleep is checked before the meal, in the same order as WantAway.
            if (_s.Rest._sleeping) return "asleep";
            if (_s.Meals._mealSitting) return "seated";
            if (!_s.Leisure.Active) return "off duty";
            return "at leisure";
        }

        /// <summary>
        /// A missing item or shared data is logged as tool.
        /// </summary>
        private static string Name(ItemDrop.ItemData item) =>
            item?.m_shared?.m_name ?? "tool";
    }
}
