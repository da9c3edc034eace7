using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Innangard;

// Between-duty life of the settler — the social group and its conversation. The behaviour still
// lives on SettlerController; this class owns the state that is one settler's alone.
internal sealed class SettlerCompany
{
    private const float SameSettlement = 6f;
    private const float WithinEarshot = 12f;
    private const float SharingAMeal = 8f;
    private const long LineIsFresh = 6500L;

    private static int _nextSocialGroupId;

    private readonly SettlerController _settler;

    internal SocialGroup _socialGroup;
    internal float _socialAvailableUntil;
    internal float _nextSocialDecision;
    internal float _nextSocialLook;
    internal int _lastSocialLineSequence;

    internal SettlerCompany(SettlerController settler)
    {
        _settler = settler;
    }

    // A social meal: when this settler eats within earshot of another settler who is also in the
    // middle of a meal, the day is stored on this settler.
    internal void MarkSocialMeal(int day)
    {
        foreach (var other in SettlerController.Instances)
        {
            if (other == null || other == _settler || !other.IsValidSettler) continue;
            // 8 metres, the same value as SharingAMeal.
            if (Vector3.Distance(other.Position, _settler.Position) > 8f) continue;
            var otherP = SettlerPersistence.Of(other._nview.GetZDO());
            // A positive MealEnd marks the other settler as still in a meal; the first such
            // neighbour is enough.
            if (otherP.MealEnd <= 0L) continue;
            var p = SettlerPersistence.Of(_settler._nview.GetZDO());
            p.SocialMealDay = day;
            return;
        }
    }

    // A settler marks themselves open to talking for the next little while.
    private const float AsideChance = 0.25f;
    private const float AvailableFor = 0.9f;

    internal void MarkSocialRestAvailable() { _socialAvailableUntil = Time.time + AvailableFor; }

    internal bool TickSocialRest()
    {
        MarkSocialRestAvailable();
        if (!_settler.SocialRestEnabled || !_settler.Valid || !_settler._nview.IsOwner()
            || _settler.SettlementAlertActive || _settler._ai == null || _settler._ai.HasHostileTarget())
        {
            StopSocialRest();
            return false;
        }

        if (_socialGroup == null) return TryStartTalking();
        return ContinueTalking();
    }

    private bool ContinueTalking()
    {
        if (!MaintainSocialGroup(_socialGroup)) { StopSocialRest(); return false; }
        MaintainSocialLook();
        return true;
    }

    private bool TryStartTalking()
    {
        // Also reset to zero by TickEncounter when someone free is within MeetingDistance, so an
        // encounter skips the wait.
        if (Time.time < _nextSocialDecision) return false;
        // Most refreshes only ask whether somebody is nearby. When nobody is, the next pulse is
        // fairly soon; the long wait is reserved for the times we decided to say no.
        _nextSocialDecision = Time.time + UnityEngine.Random.Range(24f, 45f);

        int chance = InnConfig.SocialChancePercent != null
            ? Mathf.Clamp(InnConfig.SocialChancePercent.Value, 0, 100) : 65;
        // The same chance is rolled again by each candidate in CanJoinSocialGroup, so at 65
        // percent both sides must agree; a pair forms with about 42 percent odds per attempt.
        if (UnityEngine.Random.Range(0, 100) >= chance)
        {
            _nextSocialDecision = Time.time + UnityEngine.Random.Range(55f, 100f);
            return false;
        }

        var partners = SettlerController.Instances.Where(other =>
                other != null && other != _settler &&
                other.Company.CanJoinSocialGroup(_settler, chance))
            .OrderBy(other => Vector3.Distance(_settler.Position, other.Position) +
                               UnityEngine.Random.Range(0f, 3f))
            .ToList();
        if (partners.Count == 0) return false;

        // A nearby pair still talks; with a real knot of settlers the bench fills up.
        int target = partners.Count >= 2 && UnityEngine.Random.value < 0.42f ? 3 : 2;
        // Seconds, clamped to 30 to 300, then scaled by 0.85 to 1.15: the default 90 gives 76.5 to
        // 103.5 seconds.
        int minutes = Mathf.Clamp(InnConfig.SocialDurationSeconds != null
            ? InnConfig.SocialDurationSeconds.Value : 90, 30, 300);
        var group = new SocialGroup
        {
            Id = ++_nextSocialGroupId,
            StartedAt = Time.time,
            EndsAt = Time.time + minutes * UnityEngine.Random.Range(0.85f, 1.15f),
            NextLineAt = Time.time + UnityEngine.Random.Range(2f, 5f),
        };
        group.Members.Add(_settler);
        group.Members.AddRange(partners.Take(target - 1));
        // Resetting the look timer makes every member turn toward the others on their next tick
        // rather than after a delay.
        foreach (var member in group.Members) { member.Company._socialGroup = group; member.Company._nextSocialLook = 0f; }
        Diagnostics.Log($"Innangard[social]: group {group.Id} formed with " +
            string.Join(", ", group.Members.Select(member => member.PanelName)));
        return true;
    }

    // Two settlers meeting a little way apart turn and talk rather than stopping dead and staring
    // at nothing. This is opportunistic: there is no appointment, and if neither does it, it does
    // not happen. The cheap side ticks continuously; the relatively costly search reruns sparsely.
    private float _nextEncounter;
    private float _nextEncounterLook;
    private const float MeetingDistance = 5f;

    internal bool TickEncounter()
    {
        MarkSocialRestAvailable();
        if (_socialGroup == null && Time.time >= _nextEncounterLook)
        {
            // The encounter search runs at most every 2 seconds, and once it succeeds it stays
            // quiet for 40 to 80 seconds.
            _nextEncounterLook = Time.time + 2f;
            if (Time.time >= _nextEncounter && SomebodyFreeNearby())
            {
                _nextEncounter = Time.time + UnityEngine.Random.Range(40f, 80f);
                _nextSocialDecision = 0f;
            }
        }
        return TickSocialRest();
    }

    private bool SomebodyFreeNearby()
    {
        foreach (var other in SettlerController.Instances)
        {
            if (other == null || other == _settler || !other.IsValidSettler) continue;
            if (other.Company._socialGroup != null || Time.time > other.Company._socialAvailableUntil) continue;
            if (Vector3.Distance(other.Position, _settler.Position) <= MeetingDistance) return true;
        }
        return false;
    }

    // The other end of the conversation, or none. Facing the nearest member of the same knot is
    // just what they are doing.
    internal SettlerController NearestInConversation()
    {
        if (_socialGroup == null) return null;
        SettlerController nearest = null;
        float best = float.MaxValue;
        foreach (var member in _socialGroup.Members)
        {
            if (member == null || member == _settler) continue;
            float range = Vector3.Distance(member.Position, _settler.Position);
            if (range < best) { best = range; nearest = member; }
        }
        return nearest;
    }

    internal bool CanJoinSocialGroup(SettlerController initiator, int chance)
    {
        // Requires the same settlement, with homes within 6 metres, and a current distance of at
        // most 12 metres; the initiator's home is compared, not its position.
        if (!_settler.Valid || _settler.IsRespawning || !_settler._nview.IsOwner() || _socialGroup != null ||
            Time.time > _socialAvailableUntil || _settler.SettlementAlertActive || _settler._ai == null ||
            _settler._ai.HasHostileTarget() || Vector3.Distance(_settler.Home, initiator.Home) > 6f ||
            Vector3.Distance(_settler.Position, initiator.Position) > 12f) return false;
        return UnityEngine.Random.Range(0, 100) < chance;
    }

    // Returns false once the circle has broken up or run its course. Members that have left,
    // are respawning or have fallen into danger are dropped first, so the circle forgets a man
    // rather than talking forever at somebody who left.
    internal bool MaintainSocialGroup(SocialGroup group)
    {
        // A member counts as gone once it stops refreshing its availability window, which is only
        // 0.9 seconds long, so a settler whose tick stops calling TickSocialRest or TickEncounter
        // falls out within about a second.
        group.Members.RemoveAll(member => member == null || !member.Valid || member.IsRespawning ||
            Time.time > member.Company._socialAvailableUntil || member.SettlementAlertActive || member._ai == null ||
            member._ai.HasHostileTarget());
        if (group.Members.Count < 2) { EndSocialGroup(group, false); return false; }
        // Only reached after fewer than two members remain was ruled out, so a group that lost a
        // member in its last moments ends unrewarded rather than paying out to one settler.
        if (Time.time >= group.EndsAt) { EndSocialGroup(group, true); return false; }

        // The first remaining member drives the turns, so exactly one owner advances the
        // conversation per group; if that member drops out, the next one in the list takes over
        // without any handover.
        if (group.Members[0] == _settler && Time.time >= group.NextLineAt) TakeATurn(group);
        return true;
    }

    private static void TakeATurn(SocialGroup group)
    {
        // A dialogue whose speaker has since left the circle says nothing more and ends.
        if (group.Exchange != null && (!group.Members.Contains(group.Opener) || !group.Members.Contains(group.Answerer)))
            group.Exchange = null;

        SettlerController speaker;
        Character gestured = null;
        if (group.Exchange != null || StartExchange(group))
        {
            // Beat k is said BY the speaker and ADDRESSED AT the other man. Even beats are spoken
            // by the one who opened it, odd beats by the one who answered.
            bool opener = group.ExchangeLine % 2 == 0;
            speaker = opener ? group.Opener : group.Answerer;
            var listener = opener ? group.Answerer : group.Opener;
            speaker.Company.PublishSocialLine(
                SettlerTalk.Addressed(SettlerTalk.Key(group.Exchange, group.ExchangeLine), listener.DisplayName));
            group.ExchangeLine++;
            if (group.ExchangeLine >= 3)
            { group.Exchange = null; group.NextLineAt = Time.time + UnityEngine.Random.Range(7f, 11f); }
            else group.NextLineAt = Time.time + UnityEngine.Random.Range(4f, 5.5f);
        }
        else
        {
            // Nothing to talk about together — speak for any of them. Independent small lines:
            // nobody is replying to anybody, and that is the point.
            group.NextLineAt = Time.time + UnityEngine.Random.Range(6f, 10f);
            speaker = group.Members[group.Turn % group.Members.Count];
            group.Turn++;
            speaker.Company.PublishSocialLine(speaker.PickChatterLine());
        }

        // Someone talking: a gesture, selected by the same trigger the held animations use.
        gestured = speaker._body;
        // The gesture fires on 45 percent of lines, whichever branch produced the speaker.
        if (gestured != null && gestured.m_zanim != null && UnityEngine.Random.value < 0.45f)
            gestured.m_zanim.SetTrigger("interact");
    }

    // Opens a dialogue two members share; returns false when this turn is an independent line
    // instead (an aside, or no exchange is available for the pair).
    private static bool StartExchange(SocialGroup group)
    {
        if (UnityEngine.Random.value < AsideChance) return false; // a musing piece of table-talk

        var first = group.Members[group.Turn % group.Members.Count];
        group.Turn++;
        // The offset is 1 plus 0 to Count-2, always less than Count, so the answerer is never the
        // opener. With three members and the opener at index 1, the answerer is index 2 or 0.
        var second = group.Members[(group.Members.IndexOf(first) + 1 +
            UnityEngine.Random.Range(0, group.Members.Count - 1)) % group.Members.Count];
        // Passing the previous exchange lets Choose avoid repeating it; a null result makes this
        // turn an independent line.
        var pair = SettlerTalk.Choose(first, second, group.LastExchange);
        if (pair == null) return false;

        group.Exchange = pair;
        group.LastExchange = pair;
        group.Opener = first;
        group.Answerer = second;
        group.ExchangeLine = 0;
        return true;
    }

    // Settlers in conversation face each other rather than whatever they happened to be doing.
    // The direction is re-sampled at a relaxed pace: aiming at a current position every frame is
    // what would read as twitching, not companionship.
    internal void MaintainSocialLook()
    {
        if (_socialGroup == null || _socialGroup.Members.Count < 2 || _settler._body == null ||
            Time.time < _nextSocialLook) return;
        _nextSocialLook = Time.time + UnityEngine.Random.Range(3f, 6f);

        var others = _socialGroup.Members.Where(member => member != null && member != _settler).ToList();
        if (others.Count == 0) return;
        var companion = others[UnityEngine.Random.Range(0, others.Count)];
        const float FaceHeight = 1.35f;
        var toward = companion.Position + Vector3.up * FaceHeight - _settler._body.GetEyePoint();
        // Skipped when the target is within 0.1 metres of the eye point, where normalizing a tiny
        // vector would give an unstable direction.
        if (toward.sqrMagnitude > 0.01f) _settler._body.SetLookDir(toward.normalized, 0.45f);
    }

    internal void PublishSocialLine(string line)
    {
        if (!_settler.Valid || !_settler._nview.IsOwner() || string.IsNullOrEmpty(line)) return;
        var p = SettlerPersistence.Of(_settler._nview.GetZDO());
        p.SocialLine = line;
        // The time stamp lets each client drop lines too old to show; the sequence bump is what
        // makes them notice the line at all.
        p.SocialLineTime = SettlerController.WorldTimeMilliseconds;
        p.SocialLineSequence = p.SocialLineSequence + 1;
    }

    // The speech bubble a spoken line was owed. Each client watching the settler sees the sequence
    // change and asks Chat for a floating text over them.
    internal void MaintainSocialPresentation()
    {
        if (!_settler.Valid || Chat.instance == null) return;
        var z = _settler._nview.GetZDO();
        var p = SettlerPersistence.Of(z);
        int sequence = p.SocialLineSequence;
        // The sequence only grows on the owner, so any change means a new line; zero means nothing
        // has been said yet. The first line seen after joining is still subject to the freshness
        // check below.
        if (sequence <= 0 || sequence == _lastSocialLineSequence) return;
        _lastSocialLineSequence = sequence;

        long age = SettlerController.WorldTimeMilliseconds - p.SocialLineTime;
        string line = p.SocialLine;
        // Stale or empty lines never speak.
        if (age < 0L || age > LineIsFresh || string.IsNullOrEmpty(line)) return;

        Chat.instance.SetNpcText(_settler.gameObject, Vector3.up * 2.05f, 28f, 5.5f,
            _settler.DisplayName, SettlerTalk.Render(line), false);
    }

    internal void EndSocialGroup(SocialGroup group, bool reward)
    {
        if (group == null) return;
        // EndSocialGroup is reached from MaintainSocialGroup while other members still point at
        // this group, so the list is emptied first and each member is released once. The check
        // against _socialGroup skips anyone who has already moved to another group.
        var members = group.Members.ToList(); // copied: the list is cleared before members are released
        group.Members.Clear();
        foreach (var member in members)
        {
            if (member == null || member.Company._socialGroup != group) continue;
            if (reward) member.Company.ApplySocialHappinessBonus();
            member.Company._socialGroup = null;
            member.Company._nextSocialDecision = Time.time + UnityEngine.Random.Range(90f, 180f);
        }
    }

    internal void StopSocialRest()
    {
        var group = _socialGroup;
        if (group == null) return;
        group.Members.Remove(_settler);
        _socialGroup = null;
        // A settler who drops out waits 45 to 90 seconds, shorter than the 90 to 180 seconds after
        // a group ends normally.
        _nextSocialDecision = Time.time + UnityEngine.Random.Range(45f, 90f);
        // The settler is removed before the count check, so a pair ends as soon as one of them
        // leaves.
        if (group.Members.Count < 2) EndSocialGroup(group, false);
    }

    internal void ApplySocialHappinessBonus()
    {
        if (!_settler.Valid || !_settler._nview.IsOwner() || EnvMan.instance == null) return;
        int day = EnvMan.instance.GetDay();
        var p = SettlerPersistence.Of(_settler._nview.GetZDO());
        // One good conversation per settler per in-game day.
        if (p.SocialisedDay == day) return;
        float amount = Mathf.Clamp(InnConfig.SocialHappinessBonus != null
            ? InnConfig.SocialHappinessBonus.Value : 4, 0, 20)
            * SettlerTraits.SocialWeight(_settler.Trait);
        p.SocialisedDay = day;
        p.Happiness = Mathf.Clamp(p.Happiness + amount, 0f, 100f);
        var reasons = p.MoraleReasons.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        // The reason tag is stored once; later days raise happiness without adding a duplicate
        // entry.
        if (reasons.Contains("$inn_because_socialized")) return;
        reasons.Add("$inn_because_socialized");
        p.MoraleReasons = string.Join("|", reasons);
    }

    internal sealed class SocialGroup
    {
        internal int Id;
        internal float StartedAt;
        internal float EndsAt;
        internal float NextLineAt;
        internal int Turn;
        internal string Exchange;
        internal string LastExchange;
        internal SettlerController Opener;
        internal SettlerController Answerer;
        internal int ExchangeLine;
        internal readonly List<SettlerController> Members = new List<SettlerController>();
    }
}
