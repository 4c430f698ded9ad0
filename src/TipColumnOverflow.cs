/*
 * Splits an item tooltip's rows into two columns so that the left and right columns come out
 * roughly equal in height. Harmony hooks run it before Tooltip.Build and after Tips.AddSet. Each
 * pass first puts back the tip's cached Build row order. It then groups the rows into sections by
 * their localized head labels and tries every left/right assignment of the non-combat sections.
 * Finally it rewrites Rows and Split with the best assignment. All state is static and shared: a
 * per-tip snapshot table, a memo of the last tip handled, cached header texts and reusable scratch
 * lists.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace CyveTix
{
    internal static class TipColumnOverflow
    {
        /// <summary>
        /// Reflected fields of Tip and its Row type. Split is the index in Rows where the right
        /// column starts, as ApplyLayout shows by setting it to the number of left rows.
        /// </summary>
        static FieldInfo _split;
        static FieldInfo _rows;
        static FieldInfo _label;
        static FieldInfo _value;
        static FieldInfo _small;
        /// <summary>
        /// When Head cannot be resolved, IsHead is always false, so no combat section is ever found
        /// and tips are left in Build order.
        /// </summary>
        static FieldInfo _head;
        static FieldInfo _muted;
        static FieldInfo _version;

        /// <summary>
        /// Static getters invoked with a null target: _lang returns the current language key, and
        /// the _loc getters return localized section titles.
        /// </summary>
        static MethodInfo _lang;
        static MethodInfo _locStats;
        static MethodInfo _locDamage;
        static MethodInfo _locDefense;
        static MethodInfo _locEffects;
        static MethodInfo _locSetTitle;
        static MethodInfo _locSetBonus;
        /// <summary>
        /// RefreshLoc reloads the titles when the language key differs from this value or _stats is
        /// still null, so the first call always loads them.
        /// </summary>
        static string _langKey = "";
        static string _stats;
        static string _damage;
        static string _defense;
        static string _effects;
        static string _setTitle;
        static string _setBonus;

        // Skip the work when tip, version, split, row count and mode are all unchanged.
        static object _doneTip;
        static int _doneVer;
        static int _doneSplit;
        static int _doneCount;
        static ItemTipLeftOverflow _doneMode;

        // Original Rows order per tip instance — rebuild from this each pass so toggling the
        // setting never reads back our own left+right replay as if it were Build output.
        static readonly Dictionary<Object, Snapshot> _snapshots = new Dictionary<Object, Snapshot>();

        /// <summary>
        /// Row order and Split as captured for one tip, tagged with the tip's Version at capture
        /// time.
        /// </summary>
        sealed class Snapshot
        {
            public int Version;
            public object[] Order;
            public int Split;
        }

        /// <summary>
        /// Misc also covers rows before the first head and any head that matches no known title.
        /// </summary>
        enum SectionKind
        {
            Misc,
            Combat,
            Stats,
            Magic,
            Set
        }

        /// <summary>
        /// Resolves the UI types by name and returns without patching if the tooltip, tip or row
        /// type is missing, or if Split, Rows or Label is missing. Each patch is applied only when
        /// its target method exists.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            var tooltipType = AccessTools.TypeByName("SeneaLUI.Components.Tooltip");
            var tipType = AccessTools.TypeByName("SeneaLUI.Components.Tip");
            // Row is a nested type, so it is looked up first by its nested name and then through
            // Inner.
            var rowType = AccessTools.TypeByName("SeneaLUI.Components.Tip+Row") ?? AccessTools.Inner(tipType, "Row");
            var locType = AccessTools.TypeByName("SeneaLUI.Core.Loc");
            var tipsType = AccessTools.TypeByName("SeneaLUI.Inv.Tips");
            if (tooltipType == null || tipType == null || rowType == null) return;

            _split = AccessTools.Field(tipType, "Split");
            _rows = AccessTools.Field(tipType, "Rows");
            _label = AccessTools.Field(rowType, "Label");
            _value = AccessTools.Field(rowType, "Value");
            _small = AccessTools.Field(rowType, "Small");
            _head = AccessTools.Field(rowType, "Head");
            _muted = AccessTools.Field(rowType, "Muted");
            _version = AccessTools.Field(tipType, "Version");
            _lang = tipsType != null ? AccessTools.PropertyGetter(tipsType, "Lang") : null;
            if (locType != null)
            {
                _locStats = Getter(locType, "Stats");
                _locDamage = Getter(locType, "Damage");
                _locDefense = Getter(locType, "Defense");
                _locEffects = Getter(locType, "TipEffects");
                _locSetTitle = Getter(locType, "SetTitle");
                _locSetBonus = Getter(locType, "TipSetBonus");
            }

            var buildMethod = AccessTools.Method(tooltipType, "Build");
            var addSetMethod = tipsType != null ? AccessTools.Method(tipsType, "AddSet") : null;
            if (_split == null || _rows == null || _label == null) return;

            if (buildMethod != null)
                harmony.Patch(buildMethod, prefix: new HarmonyMethod(typeof(TipColumnOverflow), nameof(BeforeBuild)));

            if (addSetMethod != null)
                harmony.Patch(addSetMethod, postfix: new HarmonyMethod(typeof(TipColumnOverflow), nameof(AfterAddSet)));

            // Changing the setting drops the memo and every snapshot, so the next pass recomputes
            // the layout instead of skipping it.
            if (CyveTixPlugin.ItemTipOverflow != null)
                CyveTixPlugin.ItemTipOverflow.SettingChanged += (_, _) =>
                {
                    _doneTip = null;
                    _snapshots.Clear();
                };
        }

        /// <summary>
        /// Falls back to an explicit get_ method when AccessTools cannot resolve the property.
        /// </summary>
        static MethodInfo Getter(Type loc, string name)
            => AccessTools.PropertyGetter(loc, name) ?? AccessTools.Method(loc, "get_" + name);

        /// <summary>
        /// __0 is the patched method's first argument, treated as the tip. Priority.Low makes this
        /// prefix run after prefixes of default priority.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void BeforeBuild(object __0) => ApplyToTip(__0);

        [HarmonyPriority(Priority.Low)]
        static void AfterAddSet(object __0) => ApplyToTip(__0);

        /// <summary>
        /// EnsureSnapshot runs before the Already check, so a bumped Version recaptures the order
        /// before any skip. Every path after RefreshLoc restores the snapshot first. As a result,
        /// even modes that make no change leave the tip in Build order, and every exit records the
        /// memo.
        /// </summary>
        static void ApplyToTip(object tip)
        {
            if (tip == null) return;
            var mode = Mode;
            // Tips with fewer than 3 rows, or whose Rows is not an IList, are left untouched and
            // not remembered.
            if (!(_rows.GetValue(tip) is IList rows) || rows.Count < 3) return;
            EnsureSnapshot(tip, rows);
            int split = (int)_split.GetValue(tip);
            int count = rows.Count;
            if (Already(tip, split, count, mode)) return;

            RefreshLoc();
            // Always rebuild from the pristine Build order so flipping off/on never sticks.
            RestoreSnapshot(tip, rows);
            if (!HasCombatSection(rows))
            {
                Remember(tip, (int)_split.GetValue(tip), rows.Count, mode);
                return;
            }
            if (mode == ItemTipLeftOverflow.SplitEqually)
            {
                Remember(tip, (int)_split.GetValue(tip), rows.Count, mode);
                return;
            }
            // The layout needs at least two sections, and the first must be Combat. Rows that come
            // before a combat head form a Misc section, which fails this check.
            ParseSections(rows);
            if (_sections.Count < 2 || _sections[0].Kind != SectionKind.Combat)
            {
                Remember(tip, (int)_split.GetValue(tip), rows.Count, mode);
                return;
            }
            if (!TryPickLayout(mode, out var statsLeft, out var magicLeft, out var setLeft, out var miscLeft))
            {
                Remember(tip, (int)_split.GetValue(tip), rows.Count, mode);
                return;
            }
            ApplyLayout(rows, tip, statsLeft, magicLeft, setLeft, miscLeft);
            Remember(tip, (int)_split.GetValue(tip), rows.Count, mode);
        }

        /// <summary>
        /// Falls back to SetThenMagic when the config entry is absent.
        /// </summary>
        static ItemTipLeftOverflow Mode => CyveTixPlugin.ItemTipOverflow?.Value
            ?? ItemTipLeftOverflow.SetThenMagic;

        // On the first pass after a vanilla rebuild, cache Build's row order. Subsequent passes
        // (Version unchanged) keep the cached order so repeated patches cannot double-count.
        static void EnsureSnapshot(object tip, IList rows)
        {
            // When there is no Version field, Ver is 0 for every tip, so each tip is snapshotted
            // once and that snapshot is kept until the setting changes.
            int version = Ver(tip);
            if (_snapshots.TryGetValue(tip, out var snap) && snap.Version == version)
                return;
            // Copying into an array keeps the snapshot intact when rows is later cleared and
            // refilled.
            var order = new object[rows.Count];
            for (int i = 0; i < rows.Count; i++)
                order[i] = rows[i];
            _snapshots[tip] = new Snapshot
            {
                Version = version,
                Order = order,
                Split = (int)_split.GetValue(tip)
            };
        }

        /// <summary>
        /// Without a snapshot, rows and Split are left as they are.
        /// </summary>
        static void RestoreSnapshot(object tip, IList rows)
        {
            if (!_snapshots.TryGetValue(tip, out var snap)) return;
            rows.Clear();
            for (int i = 0; i < snap.Order.Length; i++)
                rows.Add(snap.Order[i]);
            _split.SetValue(tip, snap.Split);
        }

        /// <summary>
        /// Left sections go first, in parse order, and Split becomes their row count. For example,
        /// Combat with 4 rows and Stats with 3 rows on the left plus Magic with 5 rows on the right
        /// give Split 7 and 12 rows in total.
        /// </summary>
        static void ApplyLayout(IList rows, object tip, bool statsLeft, bool magicLeft, bool setLeft, bool miscLeft)
        {
            _rebuild.Clear();
            AppendSections(_rebuild, statsLeft, magicLeft, setLeft, miscLeft, left: true);
            int newSplit = _rebuild.Count;
            AppendSections(_rebuild, statsLeft, magicLeft, setLeft, miscLeft, left: false);

            rows.Clear();
            for (int i = 0; i < _rebuild.Count; i++)
                rows.Add(_rebuild[i]);
            _split.SetValue(tip, newSplit);
        }

        static void AppendSections(List<object> target, bool statsLeft, bool magicLeft, bool setLeft, bool miscLeft, bool left)
        {
            for (int i = 0; i < _sections.Count; i++)
            {
                var sec = _sections[i];
                if (OnSide(sec.Kind, statsLeft, magicLeft, setLeft, miscLeft, left))
                    target.AddRange(sec.Rows);
            }
        }

        /// <summary>
        /// Combat is always in the left column. Misc, through the default arm, follows miscLeft.
        /// </summary>
        static bool OnSide(SectionKind kind, bool statsLeft, bool magicLeft, bool setLeft, bool miscLeft, bool leftColumn)
        {
            bool inLeft = kind switch
            {
                SectionKind.Combat => true,
                SectionKind.Stats => statsLeft,
                SectionKind.Magic => magicLeft,
                SectionKind.Set => setLeft,
                _ => miscLeft
            };
            return inLeft == leftColumn;
        }

        // Combat stays left; the other sections may go to either column. Pick the
        // combination whose column heights differ least.
        static bool TryPickLayout(
            ItemTipLeftOverflow mode, out bool statsLeft, out bool magicLeft, out bool setLeft, out bool miscLeft)
        {
            // Kinds that do not occur are forced to the right (false), so several masks collapse
            // to the same layout.
            statsLeft = false;
            magicLeft = false;
            setLeft = false;
            miscLeft = false;
            bool hasStats = false;
            bool hasMagic = false;
            bool hasSet = false;
            bool hasMisc = false;
            for (int i = 0; i < _sections.Count; i++)
            {
                switch (_sections[i].Kind)
                {
                    case SectionKind.Stats: hasStats = true; break;
                    case SectionKind.Magic: hasMagic = true; break;
                    case SectionKind.Set: hasSet = true; break;
                    case SectionKind.Misc: hasMisc = true; break;
                }
            }

            float best = float.MaxValue;
            bool found = false;
            bool bestStats = false;
            bool bestMagic = false;
            bool bestSet = false;
            bool bestMisc = false;

            // Bit 0 is stats, bit 1 magic, bit 2 set and bit 3 misc. Because the comparison below
            // is strict, the lowest mask wins a tie, which keeps more sections on the right.
            for (int bits = 0; bits < 16; bits++)
            {
                bool sLeft = hasStats && ((bits & 1) != 0);
                bool mLeft = hasMagic && ((bits & 2) != 0);
                bool seLeft = hasSet && ((bits & 4) != 0);
                bool miLeft = hasMisc && ((bits & 8) != 0);
                if (!Allowed(mode, mLeft, seLeft))
                    continue;

                // Heights are recomputed for every mask, using RowHeight's estimate.
                float leftH = 0f;
                float rightH = 0f;
                for (int i = 0; i < _sections.Count; i++)
                {
                    var sec = _sections[i];
                    float h = sec.Height(_muted, _value, _small, _label, _head);
                    if (OnSide(sec.Kind, sLeft, mLeft, seLeft, miLeft, true))
                        leftH += h;
                    else
                        rightH += h;
                }

                // The right column must not end up empty.
                if (rightH < 0.5f)
                    continue;

                // Example: Combat 6.0, Stats 3.0, Magic 4.0. Both on the right gives 6 against 7,
                // a difference of 1. Stats left gives 9 against 4, difference 5. Magic left gives
                // 10 against 3, difference 7. Both left leaves the right empty and is skipped.
                // Both on the right wins.
                float diff = Math.Abs(leftH - rightH);
                if (diff < best)
                {
                    best = diff;
                    bestStats = sLeft;
                    bestMagic = mLeft;
                    bestSet = seLeft;
                    bestMisc = miLeft;
                    found = true;
                }
            }
            // Returns false when no mask passes Allowed and the empty-right check. The caller then
            // keeps the restored order.
            if (!found) return false;
            statsLeft = bestStats;
            magicLeft = bestMagic;
            setLeft = bestSet;
            miscLeft = bestMisc;
            return true;
        }

        /// <summary>
        /// SplitEqually rejects every mask, and Set mode rejects any mask that puts Magic on the
        /// left. Every other mode allows all masks.
        /// </summary>
        static bool Allowed(ItemTipLeftOverflow mode, bool magicLeft, bool setLeft)
        {
            if (mode == ItemTipLeftOverflow.SplitEqually) return false;
            if (mode == ItemTipLeftOverflow.Set && magicLeft) return false;
            return true;
        }

        /// <summary>
        /// Fills _sections: each head row starts a new section, and rows before the first head fall
        /// into a Misc section.
        /// </summary>
        static void ParseSections(IList rows)
        {
            _sections.Clear();
            Section cur = null;
            int n = rows.Count;
            for (int i = 0; i < n; i++)
            {
                var row = rows[i];
                if (IsHead(row))
                {
                    // A Set head that directly follows a Set section is added to that section
                    // rather than starting a new one.
                    var kind = ClassifyHead(Label(row));
                    // SetDetail repeats "Set"/"Set bonus" inside one set block — keep it together.
                    if (cur != null && cur.Kind == SectionKind.Set && kind == SectionKind.Set)
                    {
                        cur.Rows.Add(row);
                        continue;
                    }
                    cur = new Section { Kind = kind };
                    _sections.Add(cur);
                }
                else if (cur == null)
                {
                    cur = new Section { Kind = SectionKind.Misc };
                    _sections.Add(cur);
                }
                cur.Rows.Add(row);
            }
        }

        /// <summary>
        /// Combat titles are checked first, then Stats, Effects and Set. IsSetStart also accepts
        /// any head whose label begins with "Set", ignoring case.
        /// </summary>
        static SectionKind ClassifyHead(string label)
        {
            if (Match(label, _defense) || Match(label, _damage)) return SectionKind.Combat;
            if (Match(label, _stats)) return SectionKind.Stats;
            if (Match(label, _effects)) return SectionKind.Magic;
            if (IsSetStart(label) || Match(label, _setBonus)) return SectionKind.Set;
            return SectionKind.Misc;
        }

        /// <summary>
        /// A cheap scan for a Defense or Damage head, done before any parsing.
        /// </summary>
        static bool HasCombatSection(IList rows)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                if (!IsHead(rows[i])) continue;
                var lab = Label(rows[i]);
                if (Match(lab, _defense) || Match(lab, _damage)) return true;
            }
            return false;
        }

        sealed class Section
        {
            public SectionKind Kind;
            public readonly List<object> Rows = new List<object>();

            // Estimated height: sum of the rows' estimated heights.
            public float Height(FieldInfo muted, FieldInfo value, FieldInfo small, FieldInfo label, FieldInfo head)
            {
                float h = 0f;
                for (int i = 0; i < Rows.Count; i++)
                    h += RowHeight(Rows[i], muted, value, small, label, head);
                return h;
            }
        }

        /// <summary>
        /// Each row costs 1, plus 0.35 for a head, plus 0.15 if muted, plus one per 34 characters
        /// of label, value and small text combined. For example, a head "Damage" with no value
        /// costs 1 + 0.35 + 6/34 ≈ 1.53, and a plain row "Slash"/"24" costs 1 + 7/34 ≈ 1.21.
        /// </summary>
        static float RowHeight(object row, FieldInfo muted, FieldInfo value, FieldInfo small, FieldInfo labelField, FieldInfo head)
        {
            string lab = labelField?.GetValue(row) as string;
            string val = value?.GetValue(row) as string;
            string sm = small?.GetValue(row) as string;
            int chars = (lab?.Length ?? 0) + (val?.Length ?? 0) + (sm?.Length ?? 0);
            float cost = 1f;
            if (head?.GetValue(row) is bool isHead && isHead)
                cost += 0.35f;
            if (muted?.GetValue(row) is bool isMuted && isMuted)
                cost += 0.15f;
            cost += chars / 34f;
            return cost;
        }

        /// <summary>
        /// Matches only the same tip instance, compared by reference, with the same version, split,
        /// row count and mode as the last recorded pass.
        /// </summary>
        static bool Already(object tip, int split, int count, ItemTipLeftOverflow mode)
            => ReferenceEquals(tip, _doneTip) && Ver(tip) == _doneVer && split == _doneSplit && count == _doneCount
               && mode == _doneMode;

        static void Remember(object tip, int split, int count, ItemTipLeftOverflow mode)
        {
            _doneTip = tip;
            _doneVer = Ver(tip);
            _doneSplit = split;
            _doneCount = count;
            _doneMode = mode;
        }

        /// <summary>
        /// Returns 0 when Tip has no Version field.
        /// </summary>
        static int Ver(object tip)
            => _version != null ? (int)_version.GetValue(tip) : 0;

        static bool IsHead(object row)
            => _head != null && row != null && _head.GetValue(row) is bool b && b;

        static string Label(object row)
            => row != null ? _label.GetValue(row) as string : null;

        static bool IsSetStart(string label)
        {
            if (Match(label, _setTitle)) return true;
            return !string.IsNullOrEmpty(label) && label.StartsWith("Set", StringComparison.OrdinalIgnoreCase);
        }

        static void RefreshLoc()
        {
            // Lang is read as a static getter. A null or non-string result becomes an empty key.
            string key = _lang?.Invoke(null, null) as string ?? "";
            if (string.Equals(key, _langKey, StringComparison.Ordinal) && _stats != null) return;
            _langKey = key;
            // Each title falls back to its English text when the getter is missing or returns null
            // or empty.
            _stats = OrDefault(ReadLoc(_locStats), "Stats");
            _damage = OrDefault(ReadLoc(_locDamage), "Damage");
            _defense = OrDefault(ReadLoc(_locDefense), "Defense");
            _effects = OrDefault(ReadLoc(_locEffects), "Magic Effects");
            _setTitle = OrDefault(ReadLoc(_locSetTitle), "Set");
            _setBonus = OrDefault(ReadLoc(_locSetBonus), "Set bonus");
        }

        static string OrDefault(string value, string fallback)
            => string.IsNullOrEmpty(value) ? fallback : value;

        static string ReadLoc(MethodInfo get)
            => get?.Invoke(null, null) as string;

        /// <summary>
        /// Refreshes the localized titles first, so a caller outside this class always compares
        /// against the current language's Effects title.
        /// </summary>
        internal static bool IsMagicSectionHead(string label)
        {
            RefreshLoc();
            return Match(label, _effects);
        }

        /// <summary>
        /// Trims trailing colons and whitespace and leading whitespace from both strings, then
        /// compares the remaining cores ordinally, ignoring case. For example, "Damage:  " against
        /// "damage" leaves two 6-character cores that match. An empty input on either side never
        /// matches.
        /// </summary>
        static bool Match(string label, string expect)
        {
            if (string.IsNullOrEmpty(label) || string.IsNullOrEmpty(expect)) return false;
            int ls = 0, le = label.Length, es = 0, ee = expect.Length;
            while (le > ls && (label[le - 1] == ':' || char.IsWhiteSpace(label[le - 1]))) le--;
            while (ls < le && char.IsWhiteSpace(label[ls])) ls++;
            while (ee > es && (expect[ee - 1] == ':' || char.IsWhiteSpace(expect[ee - 1]))) ee--;
            while (es < ee && char.IsWhiteSpace(expect[es])) es++;
            int len = le - ls;
            // Cores of different lengths, or a label that trims down to nothing, cannot match.
            if (len <= 0 || len != ee - es) return false;
            return string.Compare(label, ls, expect, es, len, StringComparison.OrdinalIgnoreCase) == 0;
        }

        // Reusable scratch for the per-show rebuild; never retained across calls.
        static readonly List<Section> _sections = new List<Section>(8);
        /// <summary>
        /// New row order is collected here first, so rows can be cleared and refilled in one pass.
        /// </summary>
        static readonly List<object> _rebuild = new List<object>(64);
    }
}
