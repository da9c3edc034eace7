using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard;

internal sealed class SettlerCompany
{
    /// <summary>
    /// Chance that a turn stays a one-line aside instead of starting a three-line exchange.
    /// </summary>
    private const float AsideChance = 0.25f;
    /// <summary>
    /// Seconds a settler stays joinable after their last social tick. Ticks must come more often
    /// than this, or the settler drops out of any group.
    /// </summary>
    private const float AvailableFor = 0.9f;
    /// <summary>
    /// Two settlers count as neighbours only when their homes lie within this distance.
    /// </summary>
    private const float SameSettlement = 6f;
    private const float WithinEarshot = 12f;

    // How near another eater has to be to share a meal.
    private const float SharingAMeal = 8f;

    // A line older than this does not get spoken.
    private const long LineIsFresh = 6500;

    // Height above a settler's position that others look at.
    private const float FaceHeight = 1.35f;

    /// <summary>
    /// Shared by every settler, so a group id is unique for the session; it is only used to tell
    /// groups apart in the log.
    /// </summary>
    private static int _nextSocialGroupId;

    private readonly SettlerController _settler;
    internal SocialGroup _socialGroup;
    internal float _socialAvailableUntil;
    internal float _nextSocialDecision;
    internal float _nextSocialLook;

    // The sequence we have already voiced. Anything new the chatter loop
    // finds is somebody else's line, and gets a bubble.
    internal int _lastSocialLineSequence;

    // Eating together makes company, but a bench is long and people come
    // through. One meal is worth one bond, or two mealfuls in a breath
    // would make friendship cheap.
    private float _nextMealBond;
    private const float MealBondEvery = 5f;

    // A social pass remembers which settler it is turned towards, so the
    // facing stays consistent between frames instead of jittering as the
    // nearest-member pick flips.
    internal SettlerController _faceWho;

    // When a settler next looks for somebody passing, and when they may
    // next stop for them.
    private float _nextEncounter;
    private float _nextEncounterLook;

    // How near somebody has to be before passing them is an invitation
    // to stop.
    private const float MeetingDistance = 5f;

    // How far from the camera a spoken line is still shown.
    private const float HeardWithin = 14f;

    internal SettlerCompany(SettlerController settler)
    {
        _settler = settler;
    }

    internal void MarkSocialMeal(int day)
    {
        // The bond window is used up by this call, whether or not anyone nearby turns out to be
        // eating.
        bool atThis = Time.time >= _nextMealBond;
        if (atThis) _nextMealBond = Time.time + MealBondEvery;
        bool eaten = false;
        foreach (SettlerController other in SettlerController.Instances)
        {
            if (other == null || other == _settler || !other.IsValidSettler ||
                Vector3.Distance(other.Position, _settler.Position) > SharingAMeal)
            {
                continue;
            }

            SettlerPersistence otherSaved = SettlerPersistence.Of(other._nview.GetZDO());
            if (otherSaved.MealEnd <= 0)
            {
                continue;
            }

            // The meal day is recorded at the first nearby eater. Outside the bond window, that is
            // all that happens.
            if (!eaten)
            {
                SettlerPersistence.Of(_settler._nview.GetZDO()).SocialMealDay = day;
                eaten = true;
                if (!atThis)
                {
                    return;
                }
            }

            _settler.Bonds.Gain(other, BondReason.Ate);
        }
    }

    // A feast bonds this settler with everybody eating nearby, at most once
    // per bond interval.
    internal void MarkFeastCompany()
    {
        if (Time.time < _nextMealBond) return;
        _nextMealBond = Time.time + MealBondEvery;

        foreach (SettlerController other in SettlerController.Instances)
        {
            if (other == null || other == _settler || !other.IsValidSettler ||
                Vector3.Distance(other.Position, _settler.Position) > SharingAMeal)
            {
                continue;
            }

            if (SettlerPersistence.Of(other._nview.GetZDO()).MealEnd <= 0)
            {
                continue;
            }

            _settler.Bonds.Gain(other, BondReason.Ate);
        }
    }

    internal void MarkSocialRestAvailable()
    {
        _socialAvailableUntil = Time.time + AvailableFor;
    }

    internal bool TickSocialRest()
    {
        return TickSocialRestCore(false);
    }

    /// <summary>
    /// Sat at a table is the likeliest place in the world for
    /// somebody to be having a conversation.
    /// </summary>
    internal bool TickTableTalk()
    {
        return TickSocialRestCore(atTable: true);
    }

    private bool TickSocialRestCore(bool atTable)
    {
        // Every tick renews the availability window first, so a settler stays joinable only while
        // something keeps calling in here.
        MarkSocialRestAvailable();

        if (!_settler.SocialRestEnabled || !_settler.Valid || !_settler._nview.IsOwner() ||
            _settler.SettlementAlertActive || _settler._ai == null ||
            _settler._ai.HasHostileTarget())
        {
            StopSocialRest();
            return false;
        }

        if (_socialGroup == null)
        {
            return TryStartTalking(atTable);
        }

        return ContinueTalking();
    }

    private bool ContinueTalking()
    {
        if (!MaintainSocialGroup(_socialGroup))
        {
            StopSocialRest();
            return false;
        }

        MaintainSocialLook();

        // Turning is left alone while seated at a meal or while an emote plays.
        SettlerController faceWho = _faceWho;
        // A settler who has left the group is no longer turned towards.
        if (faceWho != null && faceWho.Valid && _socialGroup.Members.Contains(faceWho) &&
            !_settler.Meals._mealSitting && !_settler.Emotes.Live)
        {
            _settler.FaceTowards(faceWho.Position);
        }

        return true;
    }

    private bool TryStartTalking(bool atTable = false)
    {
        if (Time.time < _nextSocialDecision)
        {
            return false;
        }

        // The wait is set before any roll, so finding nobody to talk to also waits out the full
        // interval.
        _nextSocialDecision = Time.time + (atTable
            ? UnityEngine.Random.Range(12f, 24f)
            : UnityEngine.Random.Range(24f, 45f));

        // The same percentage is rolled here by the initiator and again by each candidate in
        // CanJoinSocialGroup. At 65, a given pair forms about 42 times in 100.
        int chance = InnConfig.SocialChancePercent != null
            ? Mathf.Clamp(InnConfig.SocialChancePercent.Value, 0, 100) : 65;
        if (UnityEngine.Random.Range(0, 100) >= chance)
        {
            // A failed roll waits roughly twice as long as a success would.
            _nextSocialDecision = Time.time + (atTable
                ? UnityEngine.Random.Range(28f, 50f)
                : UnityEngine.Random.Range(55f, 100f));
            return false;
        }

        float earshot = atTable ? 8f : WithinEarshot;
        // Lower keys sort first: distance, plus up to 3 of jitter, less the bond lean. A candidate
        // 5 away with a lean of 2 scores 3 to 6, so they can go ahead of one 4 away with no lean,
        // who scores 4 to 7.
        List<SettlerController> candidates = SettlerController.Instances
            .Where(other => other != null && other != _settler &&
                other.Company.CanJoinSocialGroup(_settler, chance, earshot))
            .OrderBy(other => Vector3.Distance(_settler.Position, other.Position) +
                UnityEngine.Random.Range(0f, 3f) - _settler.Bonds.TalkLean(other))
            .ToList();

        if (candidates.Count == 0)
        {
            return false;
        }

        // A pair is the usual talk; a trio happens sometimes when a second
        // candidate is free.
        int groupSize = candidates.Count >= 2 && UnityEngine.Random.value < 0.42f ? 3 : 2;

        // A talk at a table is short; elsewhere the configured duration applies.
        int talkSeconds = atTable ? UnityEngine.Random.Range(35, 55)
            : Mathf.Clamp(InnConfig.SocialDurationSeconds != null ? InnConfig.SocialDurationSeconds.Value : 90, 30, 300);
        // At a table the talk lasts 35 to 54 seconds, since the int range excludes its top.
        // Elsewhere the configured value is held to 30..300, default 90. The 0.85..1.15 scale
        // turns 90 into 76.5 to 103.5 seconds.
        SocialGroup group = new SocialGroup
        {
            Id = ++_nextSocialGroupId,
            StartedAt = Time.time,
            EndsAt = Time.time + talkSeconds * UnityEngine.Random.Range(0.85f, 1.15f),
            NextLineAt = Time.time + UnityEngine.Random.Range(2f, 5f),
            AtTable = atTable
        };

        // The initiator goes in first, so Members[0] is the one who paces the turns in
        // MaintainSocialGroup.
        group.Members.Add(_settler);
        group.Members.AddRange(candidates.Take(groupSize - 1));

        foreach (SettlerController member in group.Members)
        {
            member.Company._socialGroup = group;
            member.Company._nextSocialLook = 0f;
        }

        // Members[1] below always exists, since at least one candidate joined.
        Diagnostics.Log($"Innangard[social]: group {group.Id} formed with " +
            string.Join(", ", group.Members.Select(member => member.PanelName)));

        // The initiator opens towards the first one joining; when they do,
        // the first line waits a little longer.
        if (_settler.Emotes.OpenConversation(group.Members[1]))
        {
            group.NextLineAt = Time.time + UnityEngine.Random.Range(4f, 5.5f);
        }

        return true;
    }

    /// <summary>
    /// Every couple of seconds an idle settler asks whether somebody
    /// near them is also free; if so, they stop, face each other and
    /// speak.
    /// </summary>
    internal bool TickEncounter()
    {
        MarkSocialRestAvailable();

        // Checking at most every 2 seconds keeps the scan of all settlers off every frame.
        if (_socialGroup == null && Time.time >= _nextEncounterLook)
        {
            _nextEncounterLook = Time.time + 2f;

            if (Time.time >= _nextEncounter && SomebodyFreeNearby())
            {
                // After a meeting, the settler does not stop for another passer for 40 to 80
                // seconds.
                _nextEncounter = Time.time + UnityEngine.Random.Range(40f, 80f);

                // Due now, so the next pass forms the group rather than
                // leaving them to pass each other.
                _nextSocialDecision = 0f;
            }
        }

        return TickSocialRest();
    }

    private bool SomebodyFreeNearby()
    {
        foreach (SettlerController other in SettlerController.Instances)
        {
            // The other settler must be in no group and must have ticked within the last
            // AvailableFor seconds.
            if (other != null && other != _settler && other.IsValidSettler &&
                other.Company._socialGroup == null && Time.time <= other.Company._socialAvailableUntil &&
                Vector3.Distance(other.Position, _settler.Position) <= MeetingDistance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The member of our conversation who stands closest to us.
    /// </summary>
    internal SettlerController NearestInConversation()
    {
        if (_socialGroup == null)
        {
            return null;
        }

        SettlerController nearest = null;
        float gap = float.MaxValue;
        foreach (SettlerController other in _socialGroup.Members)
        {
            if (other == null || other == _settler)
            {
                continue;
            }

            float d = Vector3.Distance(other.Position, _settler.Position);
            if (d < gap)
            {
                gap = d;
                nearest = other;
            }
        }

        // Null when there is no group or nobody else in it.
        return nearest;
    }

    internal bool CanJoinSocialGroup(SettlerController initiator, int chance, float maxDistance = 12f)
    {
        // Only settlers owned here can join, so every member of a group is updated by this same
        // instance.
        if (!_settler.Valid || _settler.IsRespawning || !_settler._nview.IsOwner() ||
            _socialGroup != null || Time.time > _socialAvailableUntil ||
            _settler.SettlementAlertActive || _settler._ai == null || _settler._ai.HasHostileTarget() ||
            Vector3.Distance(_settler.Home, initiator.Home) > SameSettlement ||
            Vector3.Distance(_settler.Position, initiator.Position) > maxDistance)
        {
            return false;
        }

        return UnityEngine.Random.Range(0, 100) < chance;
    }

    internal bool MaintainSocialGroup(SocialGroup group)
    {
        // Every member runs this each tick. A member whose ticks stopped, or who is in danger, is
        // dropped here.
        group.Members.RemoveAll(member => member == null || !member.Valid || member.IsRespawning ||
            Time.time > member.Company._socialAvailableUntil ||
            member.SettlementAlertActive || member._ai == null || member._ai.HasHostileTarget());

        // A group that falls below two ends with no bonds and no mood bonus.
        if (group.Members.Count < 2)
        {
            EndSocialGroup(group, false);
            return false;
        }

        if (Time.time >= group.EndsAt)
        {
            EndSocialGroup(group, true);
            return false;
        }

        // Only the member at index 0 takes the turns, so each line is published once however many
        // members tick. If the initiator drops out, the next member in the list takes over.
        if (group.Members[0] == _settler && Time.time >= group.NextLineAt)
        {
            TakeATurn(group);
        }

        return true;
    }

    private static void TakeATurn(SocialGroup group)
    {
        // Whoever started the exchange may have been taken out of the
        // group since. Without this the exchange would still be spoken by
        // them when they are no longer in it.
        if (group.Exchange != null &&
            (!group.Members.Contains(group.Opener) || !group.Members.Contains(group.Answerer)))
        {
            group.Exchange = null;
        }

        SettlerController speaker;
        SettlerController addressee = null;
        string line = null;
        int place = -1;

        if (group.Exchange == null && !StartExchange(group))
        {
            // An aside waits 6 to 10 seconds before the next turn.
            group.NextLineAt = Time.time + UnityEngine.Random.Range(6f, 10f);

            // Rotate the speaker between exchanges as well, so the same
            // member is not always the one to stop and chat while the
            // others stand and listen.
            speaker = group.Members[group.Turn % group.Members.Count];
            group.Turn++;
            speaker.Company.PublishSocialLine(speaker.PickChatterLine());
        }
        else
        {
            // An exchange alternates between its two speakers, and each
            // addresses the other by name.
            bool opener = group.ExchangeLine % 2 == 0;
            speaker = opener ? group.Opener : group.Answerer;
            addressee = opener ? group.Answerer : group.Opener;
            line = group.Exchange;
            place = group.ExchangeLine;

            speaker.Company.PublishSocialLine(SettlerTalk.Addressed(
                SettlerTalk.Key(group.Exchange, group.ExchangeLine),
                addressee.DisplayName));
            speaker.Company.LookAt(addressee);
            addressee.Company.LookAt(speaker);

            group.ExchangeLine++;
            if (group.ExchangeLine >= 3)
            {
                group.Exchange = null;
                group.NextLineAt = Time.time + UnityEngine.Random.Range(7f, 11f);
            }
            else
            {
                group.NextLineAt = Time.time + UnityEngine.Random.Range(4f, 5.5f);
            }
        }

        // Anyone in the group besides the pair speaking looks at the speaker.
        SettlerController other = null;
        // other ends up as the last listener, and stays null in a pair.
        foreach (SettlerController member in group.Members)
        {
            if (member != null && member != speaker && member != addressee)
            {
                other = member;
                member.Company.LookAt(speaker);
            }
        }

        SettlerGestures.Accompany(speaker, addressee, line, place, other);
    }

    private void LookAt(SettlerController other)
    {
        if (other == null)
        {
            return;
        }

        _faceWho = other;
        // Pushes back MaintainSocialLook, so it does not turn the settler away straight after a
        // line.
        _nextSocialLook = Time.time + UnityEngine.Random.Range(3.5f, 6f);

        if (_settler._body != null)
        {
            Vector3 target = other.Position + Vector3.up * FaceHeight - _settler._body.GetEyePoint();
            // Within 0.1 of the eye point there is no usable direction, so the look is left as it
            // is.
            if (target.sqrMagnitude > 0.01f)
            {
                _settler._body.SetLookDir(target.normalized, 0.45f);
            }
        }
    }

    private static bool StartExchange(SocialGroup group)
    {
        // Not every turn becomes a full exchange; some stay one-line asides.
        if (UnityEngine.Random.value < AsideChance)
        {
            return false;
        }

        SettlerController opener = group.Members[group.Turn % group.Members.Count];
        group.Turn++;

        // The int range excludes its top, so partner is 0 to Count-2, and a step of 1 + partner
        // never lands back on the opener. With three members and the opener at index 2, partner 0
        // picks index 0 and partner 1 picks index 1.
        int partner = UnityEngine.Random.Range(0, group.Members.Count - 1);
        SettlerController answerer = group.Members[(group.Members.IndexOf(opener) + 1 + partner) % group.Members.Count];

        string exchange = SettlerTalk.Choose(opener, answerer, group.LastExchange);
        if (exchange == null)
        {
            return false;
        }

        group.Exchange = exchange;
        // LastExchange outlives Exchange and is handed to Choose on the next start.
        group.LastExchange = exchange;
        group.Opener = opener;
        group.Answerer = answerer;
        group.ExchangeLine = 0;
        return true;
    }

    internal void MaintainSocialLook()
    {
        if (_socialGroup == null || _socialGroup.Members.Count < 2 ||
            _settler._body == null || Time.time < _nextSocialLook)
        {
            return;
        }

        // People in a circle do not lock eyes forever. A cheap, capped turn
        // names one other member rather than scanning the whole group.
        _nextSocialLook = Time.time + UnityEngine.Random.Range(3f, 6f);
        List<SettlerController> others = _socialGroup.Members
            .Where(member => member != null && member != _settler).ToList();
        if (others.Count == 0)
        {
            return;
        }

        SettlerController other = others[UnityEngine.Random.Range(0, others.Count)];
        _faceWho = other;
        Vector3 target = other.Position + Vector3.up * FaceHeight - _settler._body.GetEyePoint();
        if (target.sqrMagnitude > 0.01f)
        {
            _settler._body.SetLookDir(target.normalized, 0.45f);
        }
    }

    internal void PublishSocialLine(string line)
    {
        if (!_settler.Valid || !_settler._nview.IsOwner() || string.IsNullOrEmpty(line))
        {
            return;
        }

        SettlerPersistence saved = SettlerPersistence.Of(_settler._nview.GetZDO());
        // Viewers notice a new line only by the sequence rising. The time lets them drop a line
        // that arrives stale.
        saved.SocialLine = line;
        saved.SocialLineTime = SettlerController.WorldTimeMilliseconds;
        saved.SocialLineSequence = saved.SocialLineSequence + 1;
    }

    /// <summary>
    /// Shows a newly published line as NPC text above the settler's
    /// head, when it is fresh, near the camera and on screen.
    /// </summary>
    internal void MaintainSocialPresentation()
    {
        // There is no owner check here: any instance holding the settler shows the lines the owner
        // published.
        if (!_settler.Valid || Chat.instance == null)
        {
            return;
        }

        SettlerPersistence saved = SettlerPersistence.Of(_settler._nview.GetZDO());
        int seq = saved.SocialLineSequence;
        if (seq <= 0 || seq == _lastSocialLineSequence)
        {
            return;
        }
        // The line is marked as seen before the checks below, so a stale, distant or off-screen
        // line is skipped for good rather than shown later.
        _lastSocialLineSequence = seq;

        long age = SettlerController.WorldTimeMilliseconds - saved.SocialLineTime;
        string line = saved.SocialLine;
        // A negative age means the stamp is ahead of this clock, and such a line is skipped like a
        // stale one.
        if (age < 0 || age > LineIsFresh || string.IsNullOrEmpty(line))
        {
            return;
        }

        // Too far from the camera to be heard.
        Camera camera = Utils.GetMainCamera();
        Vector3 head = _settler.transform.position + Vector3.up * 2.05f;
        if (camera == null || Vector3.Distance(camera.transform.position, head) > HeardWithin)
        {
            return;
        }

        // Not on screen.
        Vector3 onScreen = camera.WorldToViewportPoint(head);
        // A z at or below zero is behind the camera. The 5% margin keeps bubbles off the screen
        // edge.
        if (onScreen.z <= 0f || onScreen.x < 0.05f || onScreen.x > 0.95f || onScreen.y < 0.05f || onScreen.y > 0.95f)
        {
            return;
        }

        Chat.instance.SetNpcText(_settler.gameObject, Vector3.up * 2.05f, HeardWithin, 5.5f,
            _settler.DisplayName, SettlerTalk.Render(line), false);
    }

    internal void EndSocialGroup(SocialGroup group, bool reward)
    {
        if (group == null)
        {
            return;
        }

        // The list is copied and cleared first, so a later maintenance pass on this group finds it
        // empty and goes no further.
        List<SettlerController> members = group.Members.ToList();
        group.Members.Clear();
        foreach (SettlerController member in members)
        {
            // Skips anyone who already left and may be in another group.
            if (member == null || member.Company._socialGroup != group)
            {
                continue;
            }

            if (reward)
            {
                if (!group.AtTable)
                {
                    member.Company.ApplySocialHappinessBonus();
                }
                foreach (SettlerController other in members)
                {
                    if (other != null && other != member)
                    {
                        member.Bonds.Gain(other, BondReason.Talked);
                    }
                }
            }
            member.Company._socialGroup = null;
            member.Company._faceWho = null;
            // Finishing a talk rests the settler 90 to 180 seconds. Walking out early, in
            // StopSocialRest, rests them only 45 to 90.
            member.Company._nextSocialDecision = Time.time + UnityEngine.Random.Range(90f, 180f);
        }
    }

    internal void StopSocialRest()
    {
        SocialGroup group = _socialGroup;
        if (group == null)
        {
            return;
        }

        group.Members.Remove(_settler);
        _socialGroup = null;
        _faceWho = null;
        _nextSocialDecision = Time.time + UnityEngine.Random.Range(45f, 90f);
        // A lone member left behind closes the group without reward.
        if (group.Members.Count < 2)
        {
            EndSocialGroup(group, false);
        }
    }

    // The reward a conversation makes, weighted by the settler's trait.
    internal static float SocialBonus(SettlerTrait trait)
    {
        // The configured bonus is held to 0..20, default 4, before the trait weight is applied.
        // With a weight of 1.5, the default gives 6.
        return Mathf.Clamp(InnConfig.SocialHappinessBonus != null ? InnConfig.SocialHappinessBonus.Value : 4, 0, 20) *
            SettlerTraits.SocialWeight(trait);
    }

    internal void ApplySocialHappinessBonus()
    {
        if (!_settler.Valid || !_settler._nview.IsOwner() || EnvMan.instance == null)
        {
            return;
        }

        int day = EnvMan.instance.GetDay();
        SettlerPersistence saved = SettlerPersistence.Of(_settler._nview.GetZDO());
        // Only the first rewarded talk of a game day lifts the mood.
        if (saved.SocialisedDay == day)
        {
            return;
        }

        float bonus = SocialBonus(_settler.Trait);
        saved.SocialisedDay = day;
        saved.Happiness = Mathf.Clamp(saved.Happiness + bonus, 0f, 100f);

        // Say why the mood lifted, once, in the morale reasons list.
        List<string> reasons = saved.MoraleReasons.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (!reasons.Contains("$inn_because_socialized"))
        {
            reasons.Add("$inn_because_socialized");
            saved.MoraleReasons = string.Join("|", reasons);
        }
    }

    internal sealed class SocialGroup
    {
        internal int Id;
        internal float StartedAt;
        internal float EndsAt;
        internal float NextLineAt;
        /// <summary>
        /// Grows with every turn and is taken modulo the member count, so it stays usable as
        /// members leave.
        /// </summary>
        internal int Turn;
        /// <summary>
        /// The exchange under way; null between exchanges.
        /// </summary>
        internal string Exchange;
        internal string LastExchange;
        internal SettlerController Opener;
        internal SettlerController Answerer;
        /// <summary>
        /// Index of the next line in the exchange, 0 to 2.
        /// </summary>
        internal int ExchangeLine;

        // A talk at a table builds bonds but gives no happiness bonus.
        internal bool AtTable;
        internal readonly List<SettlerController> Members = new List<SettlerController>();
    }
}
