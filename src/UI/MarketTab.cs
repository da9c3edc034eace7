/*
 * Builds a scrolling Market panel with a status note and one send-for row for each of five
 * merchant kinds (indexes 0 to 4, cast to MerchantKind). Refresh reads the visit stored on the
 * frithstone's ZDO, rewrites the status text, and enables or disables all call buttons together.
 * Build must run first, because Refresh does nothing while _state is still null. A button press
 * calls for the stone last given to Opened or Refresh, or for InnangardGui.OpenFor when none was
 * given.
 */
using System;
using System.Collections.Generic;
using Innangard.Merchant;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>
    /// The Market tab on the frithstone: the state of the merchant's visit,
    /// and a button to send for each kind of merchant.
    /// </summary>
    internal sealed class MarketTab : IPanelTab
    {
        private readonly List<Button> _calls = new List<Button>();
        private Text _state;
        private Text _note;
        private Frithstone _stone;

        public string LabelKey
        {
            get { return "$inn_market_tab"; }
        }

        public bool Available
        {
            get { return MerchantVisit.Enabled; }
        }

        public void Build(RectTransform body)
        {
            // Build can run again on a new body, so the old buttons are dropped and Refresh only
            // ever touches the current ones.
            _calls.Clear();

            RectTransform inside = InnangardGui.Scroller(body, 8f);
            InnangardGui.Title(inside, Localization.instance.Localize("$inn_piece_market"));
            _state = InnangardGui.Note(inside, string.Empty);
            _note = InnangardGui.Note(inside, Localization.instance.Localize("$inn_market_stall_desc"));

            InnangardGui.Title(inside, Localization.instance.Localize("$inn_market_send_for"));
            for (int i = 0; i < 5; i++)
            {
                // A per-pass copy, because a lambda capturing i would read its final value of 5
                // when clicked.
                int chosen = i;
                RowWidget row = InnangardGui.Row(inside, string.Empty, 44f)
                    .Say(Localization.instance.Localize("$inn_merchant_kind_" + i)
                        + "\n<size=13>" + Localization.instance.Localize(
                            "$inn_merchant_kind_" + i + "_desc") + "</size>");
                _calls.Add(row.Button(string.Empty, 130f, () => Call((MerchantKind)chosen)));
            }
        }

        public void Opened(Frithstone frithstone)
        {
            Refresh(frithstone);
        }

        public void Refresh(Frithstone frithstone)
        {
            // This is stored before the null check, so a null stone also clears it and Call falls
            // back to InnangardGui.OpenFor.
            _stone = frithstone;
            if (frithstone == null || _state == null) return;

            MerchantVisit.Snapshot visit = MerchantVisit.Read(frithstone.Net.GetZDO());
            string state = MerchantVisit.Describe(visit);
            bool hasStall = MerchantVisit.HasStall(frithstone);

            // A merchant that has arrived is traded with on the trade tab;
            // otherwise a missing stall is the thing to say.
            if (visit.State == MerchantState.Arrived)
            {
                state += "\n" + Localization.instance.Localize("$inn_market_go_trade");
            }
            else if (!hasStall)
            {
                state += "\n<color=#ff9d9d>" + Localization.instance.Localize("$inn_merchant_no_stall")
                    + "</color>";
            }

            _state.text = state;

            // For example, with a stall, state None, NextCall 100 and Now 99, every button stays
            // disabled until Now reaches 100.
            bool callable = hasStall
                && visit.State == MerchantState.None
                && MerchantVisit.Now >= visit.NextCall;
            string cost = Localization.instance.Localize("$inn_market_call")
                .Replace("{0}", MerchantVisit.CallCost.ToString());
            foreach (Button button in _calls)
            {
                InnangardGui.Say(button, cost);
                InnangardGui.Usable(button, callable);
            }
        }

        private void Call(MerchantKind kind)
        {
            Frithstone stone = _stone ?? InnangardGui.OpenFor;
            string refused = MerchantVisit.Call(stone, kind);
            // A null or empty result means the call was accepted, so no message is shown.
            if (!string.IsNullOrEmpty(refused))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize(refused));
            }
        }
    }
}
