using System.Reflection;
using System.Text;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using TMPro;

namespace CyveTix
{
    /// <summary>
    /// The skills HUD's XP gauge drawn below the hotbar, level and progress
    /// to the right of the bar and the XP fraction to its left, the food bar's
    /// font.
    ///
    /// Sits above the slots and parents inside the hotbar frame, the same
    /// shifted p_rs_slots row as the pips and stack badges, so it rides along
    /// with the v1.5.69 Shift-drag.
    /// </summary>
    internal static class ActionSlotXpBar
    {
        private const string RootName = "CyveTix_SlotXp";

        // The valheim_lineup food gauge: ~12 px denominations above the two
        // 100-wide bars of the sneal_hud_food atlas, level and progress
        // labels floating at each bar's ends, the XP fraction centred below.
        private const float BaseLevelFont = 12f;
        private const float BaseBarWidth = 100f;
        private const float BaseBarHeight = 6f;
        private const float BaseSmallFont = 10f;
        private const float BaseInnerGap = 8f;
        private const float BaseBarGap = 6f;
        private const float PlatePadX = 7f;
        private const float PlatePadY = 4f;
        private const float BaseNumbersPad = 6f;
        private const float PlateMinHeight = 18f;
        private const float DefaultPaddingX = 12f;
        private const float CompactTopTrim = 3f;

        /// <summary>
        /// _root holds plateTop, plateAmount and the four border lines, in that sibling order.
        /// plateTop holds the track with its fill, the level, the percent, and the amount when
        /// compact. plateAmount holds the amount otherwise.
        /// </summary>
        private static Transform _root;
        private static Image _plateTop;
        private static Image _plateAmount;

        // The v1.5.81 hairline, 0.5 px on the stock 860-high UI, drawn in the
        // card's own Plates scaler so it lands inside the buffer pixels, the
        // runestone fix's canvas rule.
        private const float BaseBorderThickness = 0.5f;
        private static Image _borderTop;
        private static Image _borderBottom;
        private static Image _borderLeft;
        private static Image _borderRight;
        private static bool? _placedBorder;
        private static float? _placedBorderAlpha;

        // The card's world-corner geometry, for the border sides.
        private static float _cardW, _cardTop, _cardBottom, _cardCenterY, _cardH;

        private static Image _back;
        private static Image _fill;
        private static TextMeshProUGUI _level;
        private static TextMeshProUGUI _amount;
        private static TextMeshProUGUI _percent;

        // Card geometry only toggles when the compact switch moves a label
        // between the plates, once per change, not every frame.
        private static bool _compactApplied;

        // Reflection for HudRoot._hotbar's two raw rects, the runstone pattern.
        private static FieldInfo _hotbarField;
        private static FieldInfo _frameActions;
        private static FieldInfo _frameQuiver;
        private static bool _lookup;

        private static bool _fontApplied;
        private static float _nextFont;

        /// <summary>
        /// The data poll period in seconds.
        /// </summary>
        private const float DataInterval = 0.1f;
        private static float _nextData;
        private static float _dataCurrent;
        private static float _dataRequired;
        /// <summary>
        /// Stays at -1 until the first poll. A negative level hides the card.
        /// </summary>
        private static int _dataLevel = -1;
        private static float _dataFraction = -1f;
        private const float DefaultTrackOpacity = 0.25f;
        private const float DefaultPlateOpacity = 0.75f;

        // Last placed values; a change in any of them relayouts the card.
        private static float _placedRight = float.NaN;
        private static float _placedCenter = float.NaN;
        private static float _placedLevelWidth = float.NaN;
        private static float _placedAmountWidth = float.NaN;
        private static float _placedPercentWidth = float.NaN;
        private static float _placedScale = float.NaN;
        private static float _placedPadX = float.NaN;
        private static float _placedPadY = float.NaN;
        private static float _placedBarW = float.NaN;
        private static float _placedBottomPad = float.NaN;
        private static string _placedText = "";
        private static float _placedFill = float.NaN;
        /// <summary>
        /// The bar width Place last used. The fill width is computed from it.
        /// </summary>
        private static float _barW = BaseBarWidth;
        private static float _placedTrack = float.NaN;
        private static float _placedPlate = float.NaN;

        private static Canvas _cardCanvas;
        private static Canvas _cardParentCanvas;
        private static readonly HashSet<string> CoverLogged = new HashSet<string>();
        private static Graphic _cover;
        private static Graphic _coverTop;
        private static float _nextScan;
        private const float ScanInterval = 1.5f;

        /// <summary>
        /// Hairline width in px, the configured width times the scale.
        /// </summary>
        private static float BorderThickness
        {
            get { return BorderWidthPx(); }
        }

        private static readonly Color PlateFill = new Color(0.05f, 0.04f, 0.03f, 0.50f);
        private static readonly Color GoldLine = new Color(0.93f, 0.82f, 0.52f, 1f);
        private static readonly Color TextColor = new Color(0.93f, 0.82f, 0.52f, 1f);

        // The plate's white pixel and the bar's own frame, a 1 px bezel rim
        // around a dark body. Cached; nulled on rebuild.
        private static Sprite _plate;
        private static Sprite _barFrame;

        private static readonly Color BorderGold = new Color(0.93f, 0.82f, 0.52f, 0.15f);
        private static readonly Color FillGold = GoldLine;
        private static float _placedBorderWidth = float.NaN;

        // UI scale, the food gauge's live ShowFood.HudScale.
        private static float _scale = 1f;

        private static float LevelFont
        {
            get { return BaseLevelFont * _scale; }
        }

        private static float SmallFont
        {
            get { return BaseSmallFont * _scale; }
        }

        private static float BarWidth
        {
            get { return BaseBarWidth * _scale; }
        }

        private static float BarHeight
        {
            // Floored at 4 px so the rims still leave a 2 px fill at scale 0.5, where 6 * 0.5 = 3
            // would leave only 1.
            get { return Mathf.Max(4f, BaseBarHeight * _scale); }
        }

        private static float InnerGap
        {
            get { return BaseInnerGap * _scale; }
        }

        private static float BarGap
        {
            get { return BaseBarGap * _scale; }
        }

        private static float PadX
        {
            get { return PlatePadX * _scale; }
        }

        private static float PadY
        {
            get { return PlatePadY * _scale; }
        }

        private static float NumbersPad
        {
            get { return BaseNumbersPad * _scale; }
        }

        private static float TrackOpacity()
        {
            ConfigEntry<float> entry = CyveTixPlugin.ShowSlotXpBarTrackOpacity;
            return Mathf.Clamp01(entry != null ? entry.Value : DefaultTrackOpacity);
        }

        private static float PlateAlpha()
        {
            ConfigEntry<float> entry = CyveTixPlugin.ShowSlotXpBarOpacity;
            return Mathf.Clamp01(entry != null ? entry.Value : DefaultPlateOpacity);
        }

        private static bool BorderOn()
        {
            ConfigEntry<bool> entry = CyveTixPlugin.ShowSlotXpBarBorder;
            // A missing config entry means the border is on. DigitsWhite also defaults to on, and
            // Compact defaults to off.
            return entry == null || entry.Value;
        }

        private static float BorderWidthPx()
        {
            ConfigEntry<float> entry = CyveTixPlugin.ShowSlotXpBarBorderWidth;
            // The configured width is clamped to 0.1–4 before scaling, so 0.5 at scale 2 gives 1
            // px.
            return Mathf.Clamp(entry != null ? entry.Value : BaseBorderThickness, 0.1f, 4f) * _scale;
        }

        private static Color BorderColor()
        {
            ConfigEntry<float> entry = CyveTixPlugin.ShowSlotXpBarBorderOpacity;
            // The default alpha of 0.15 matches BorderGold's own.
            float alpha = entry != null ? Mathf.Clamp01(entry.Value) : 0.15f;
            Color c = BorderGold;
            c.a = alpha;
            return c;
        }

        private static bool DigitsWhite()
        {
            ConfigEntry<bool> entry = CyveTixPlugin.ShowSlotXpBarWhiteNumbers;
            return entry == null || entry.Value;
        }

        private static string Digits(string number, bool white)
        {
            // A TMP rich-text tag that tints only the digits. The rest of the label keeps
            // TextColor.
            return white ? "<color=#FFFFFFFF>" + number + "</color>" : number;
        }

        private static XpBarAnchor AnchorMode()
        {
            ConfigEntry<XpBarAnchor> entry = CyveTixPlugin.ShowSlotXpBarAnchor;
            return entry != null ? entry.Value : XpBarAnchor.RightOfSlots;
        }

        // Clamped per read so a hand-edited cfg can't park the bar off to
        // infinity, the port-pip pattern.
        private static float PaddingX()
        {
            ConfigEntry<float> entry = CyveTixPlugin.ShowSlotXpBarPaddingX;
            return Mathf.Clamp(entry != null ? entry.Value : DefaultPaddingX, -400f, 1600f);
        }

        private static float PaddingY()
        {
            ConfigEntry<float> entry = CyveTixPlugin.ShowSlotXpBarPaddingY;
            // Default 12, clamped to ±1600. In RightOfSlots, 12 is the neutral value.
            return Mathf.Clamp(entry != null ? entry.Value : 12f, -1600f, 1600f);
        }

        private static bool Compact()
        {
            ConfigEntry<bool> entry = CyveTixPlugin.ShowSlotXpBarCompact;
            return entry != null && entry.Value;
        }

        private const float DefaultCompactBarWidth = 70f;
        private const float DefaultCompactBottomPad = 4f;

        private static float CompactBarWidth()
        {
            ConfigEntry<float> entry = CyveTixPlugin.ShowSlotXpBarCompactBarWidth;
            // Clamped to 30–400 before scaling. The default 70 at scale 1.5 gives 105 px.
            return Mathf.Clamp(
                entry != null ? entry.Value : DefaultCompactBarWidth,
                30f, 400f)
                * _scale;
        }

        private static float CompactBottomPad()
        {
            ConfigEntry<float> entry = CyveTixPlugin.ShowSlotXpBarCompactBottomPad;
            // Clamped to 0–40 before scaling.
            return Mathf.Clamp(
                entry != null ? entry.Value : DefaultCompactBottomPad,
                0f, 40f)
                * _scale;
        }

        private static float ModeScale(XpBarAnchor mode)
        {
            // Cards under the food gauge draw at three quarters of the configured scale, so 1.2
            // becomes 0.9. Every other mode uses the configured scale unchanged.
            return mode == XpBarAnchor.UnderFoodBar ? 0.75f : 1f;
        }

        /// <summary>
        /// The hairlines sit inside the card's outline. Top and bottom span the full width, and the
        /// sides are shortened by 2t so the corners are not drawn twice. With cardH 36 and t 0.5,
        /// each side is 35 px tall. x is measured from the root point, which is the card's left
        /// edge.
        /// </summary>
        private static void PlaceBorder()
        {
            // There is nothing to place until Ensure has made the lines and Place has set a width.
            if (_borderTop == null || _cardW <= 0f)
            {
                return;
            }

            float t = BorderThickness;

            _borderTop.rectTransform.localPosition = new Vector3(_cardW * 0.5f, _cardTop - t * 0.5f, 0f);
            _borderTop.rectTransform.sizeDelta = new Vector2(_cardW, t);

            _borderBottom.rectTransform.localPosition = new Vector3(_cardW * 0.5f, _cardBottom + t * 0.5f, 0f);
            _borderBottom.rectTransform.sizeDelta = new Vector2(_cardW, t);

            _borderLeft.rectTransform.localPosition = new Vector3(t * 0.5f, _cardCenterY, 0f);
            _borderLeft.rectTransform.sizeDelta = new Vector2(t, _cardH - 2f * t);

            _borderRight.rectTransform.localPosition = new Vector3(_cardW - t * 0.5f, _cardCenterY, 0f);
            _borderRight.rectTransform.sizeDelta = new Vector2(t, _cardH - 2f * t);
            _placedBorderWidth = t;
        }

        /// <summary>
        /// Called once per Player.Update after the pips tick.
        /// </summary>
        public static void Tick()
        {
            // Any failed condition below only hides the card. Its objects and latches are kept for
            // the next time it shows.
            bool enabled =
                CyveTixPlugin.ShowSlotXpBar != null &&
                CyveTixPlugin.ShowSlotXpBar.Value &&
                CyveTixPlugin.XpBarOwned(CyveTixPlugin.XpBarOwner.Hotbar) &&
                Player.m_localPlayer != null;

            // Take a TP in stride, the pips' and runestone meters' rule.
            if (enabled && Player.m_localPlayer.IsTeleporting())
            {
                enabled = false;
            }

            if (!enabled)
            {
                Hide();
                return;
            }

            RectTransform frame = Anchor();
            RectTransform shift = HudLayout.HotbarShift;

            // The card's parent follows the chosen anchor mode.
            XpBarAnchor mode = AnchorMode();
            RectTransform parent = ParentFor(mode, shift);

            // The hotbar attachment also needs an active frame to measure. The other modes only
            // need a parent.
            if (parent == null ||
                (mode == XpBarAnchor.RightOfSlots &&
                 (frame == null || !frame.gameObject.activeInHierarchy)))
            {
                Hide();
                return;
            }

            // Under the food gauge, the card shows only while the gauge itself is active.
            if (mode == XpBarAnchor.UnderFoodBar && !FoodActive())
            {
                Hide();
                return;
            }

            if (!Ensure(parent))
            {
                return;
            }

            // The food bar font is retried at most once a second until a non-default font is in
            // place. Glow stripping runs after the copy so it acts on the labels' current
            // material.
            if (!_fontApplied && Time.unscaledTime >= _nextFont)
            {
                _nextFont = Time.unscaledTime + 1f;
                CharacterExtras.CopyFoodBarFont(_level);
                CharacterExtras.CopyFoodBarFont(_percent);
                CharacterExtras.CopyFoodBarFont(_amount);
                KillLabelGlow();
                _fontApplied = HasFoodFont(_level);
            }

            // Level and XP, fresh at most a tenth of a second behind, the
            // runestone meters' poll.
            if (Time.unscaledTime >= _nextData)
            {
                _nextData = Time.unscaledTime + DataInterval;
                // SyncOrder re-reads the parent canvas order on each poll, so the card stays one
                // sorting step above it.
                SyncOrder();
                // The cover guard runs only for the hotbar attachment. Any other mode reactivates
                // a hidden graphic and drops both cover latches.
                if (mode == XpBarAnchor.RightOfSlots)
                {
                    GuardCover();
                }
                else
                {
                    ReleaseCover();
                }
                _dataLevel = CharacterExtras.Level(Player.m_localPlayer);
                // A level below zero means there is no XP data. The fraction is then parked at -1,
                // Xp is not read, and the card hides below.
                _dataFraction = _dataLevel < 0
                    ? -1f
                    : Mathf.Clamp01(CharacterExtras.Fraction(Player.m_localPlayer));

                // The portrait spinner's read, endpoint by endpoint.
                if (_dataLevel >= 0)
                {
                    CharacterExtras.Xp(Player.m_localPlayer, out _dataCurrent, out _dataRequired);
                }
            }

            if (_dataLevel < 0)
            {
                Hide();
                return;
            }

            // The live scale, the food gauge's ShowFood.HudScale rule,
            // relayout on change.
            float scale = CyveTixPlugin.ShowSlotXpBarScale == null
                ? 1f
                : Mathf.Clamp(CyveTixPlugin.ShowSlotXpBarScale.Value, 0.5f, 3f);

            // Mode scale, applied before the _scale != latch below so it
            // participates in the layout, not just drawing.
            scale *= ModeScale(mode);
            if (!Mathf.Approximately(scale, _scale))
            {
                _scale = scale;
                // NaN makes the fill width be rewritten further down.
                _placedFill = float.NaN;
                if (_level != null && _percent != null && _amount != null)
                {
                    _level.fontSize = LevelFont;
                    _percent.fontSize = SmallFont;
                    _amount.fontSize = SmallFont;
                    // Null never equals the next key, so the labels are re-measured at the new
                    // font size.
                    _placedText = null;
                }
            }

            // A negative fraction is the no-data sentinel and draws as an empty bar.
            float fraction = _dataFraction < 0f ? 0f : _dataFraction;
            bool compact = Compact();
            bool white = DigitsWhite();

            string levelText = (compact ? "Lv " : "Level ") + Digits(_dataLevel.ToString(), white);
            string amountText =
                Digits(CharacterExtras.XpText(_dataCurrent), white)
                + (compact ? "/" : " / ")
                + Digits(CharacterExtras.XpText(_dataRequired), white);
            // The fraction as a whole percent: 0.437 reads 44%.
            string percentText =
                Digits(Mathf.RoundToInt(fraction * 100f).ToString(), white)
                + "%";

            // The key also carries scale, compact and mode. A change in any of them re-pushes the
            // labels and forces a relayout even when the wording is unchanged.
            string text =
                levelText + "|" + amountText + "|" + percentText + "|" + _scale.ToString() + "|"
                + compact.ToString() + "|" + mode.ToString();
            bool textChanged = text != _placedText;

            if (textChanged)
            {
                _level.text = levelText;
                _amount.text = amountText;
                _percent.text = percentText;

                // Settle the text geometry now, in this tick's data step, so
                // the layout below reads real preferred widths.
                _level.ForceMeshUpdate();
                _amount.ForceMeshUpdate();
                _percent.ForceMeshUpdate();
            }

            // In compact mode the amount label moves to the top plate and the lower plate is
            // hidden. Leaving compact moves the label back. NaN on _placedRight forces the
            // relayout that repositions it.
            if (compact != _compactApplied)
            {
                _compactApplied = compact;
                _amount.transform.SetParent(
                    compact ? _plateTop.transform : _plateAmount.transform, false);
                _plateAmount.enabled = !compact;
                _placedRight = float.NaN;
            }

            // Ceil, so a half-pixel preferred width can't leave the center
            // label ellipsizing against the bar's own rect.
            float levelWidth = Mathf.Ceil(_level.preferredWidth);
            float amountWidth = Mathf.Ceil(_amount.preferredWidth);
            float percentWidth = Mathf.Ceil(_percent.preferredWidth);
            float padX = PaddingX();
            float padY = PaddingY();
            float barW = compact ? CompactBarWidth() : BarWidth;
            float bottomPad = compact ? CompactBottomPad() : 0f;

            Vector2 cardPoint = AttachPoint(
                mode, frame, parent, compact, levelWidth, amountWidth, percentWidth,
                padX, padY, bottomPad);
            // Any change in position, measured widths, padding, bar width, bottom pad or scale
            // re-runs Place. Otherwise the layout is left alone between frames.
            if (textChanged || !Mathf.Approximately(cardPoint.x, _placedRight)
                || !Mathf.Approximately(cardPoint.y, _placedCenter)
                || !Mathf.Approximately(levelWidth, _placedLevelWidth)
                || !Mathf.Approximately(amountWidth, _placedAmountWidth)
                || !Mathf.Approximately(percentWidth, _placedPercentWidth)
                || !Mathf.Approximately(padX, _placedPadX)
                || !Mathf.Approximately(padY, _placedPadY)
                || !Mathf.Approximately(barW, _placedBarW)
                || !Mathf.Approximately(bottomPad, _placedBottomPad)
                || !Mathf.Approximately(_scale, _placedScale))
            {
                // The root is the card's left-middle point, the same point AttachPoint returns.
                _root.localPosition = new Vector3(cardPoint.x, cardPoint.y, 0f);
                Place(levelWidth, amountWidth, percentWidth, compact, barW, bottomPad);
                _placedRight = cardPoint.x;
                _placedCenter = cardPoint.y;
                _placedLevelWidth = levelWidth;
                _placedAmountWidth = amountWidth;
                _placedPercentWidth = percentWidth;
                _placedPadX = padX;
                _placedPadY = padY;
                _placedBarW = barW;
                _placedBottomPad = bottomPad;
                _placedScale = _scale;
                _placedText = text;
            }

            // The overlay stretches from zero to the right edge, so the bevel
            // tracks the fraction. Skipped while within a tenth of a pixel.
            float target = Mathf.Max(0f, _barW - 2f) * fraction;
            // NaN, set on every rebuild and every scale change, forces a write.
            if (float.IsNaN(_placedFill) || Mathf.Abs(target - _placedFill) > 0.1f)
            {
                // The height loses the top and bottom rim. x = 1 starts the fill inside the left
                // rim, and the left-middle pivot set in Ensure makes it grow rightward only.
                _fill.rectTransform.sizeDelta = new Vector2(
                    target,
                    Mathf.Max(0f, BarHeight - 2f));
                _fill.rectTransform.anchoredPosition = new Vector2(1f, 0f);
                _placedFill = target;
            }

            // The track-opacity slider drives the bar's own alpha (inner bar
            // only; the plate carries its own coat), so 0 hides the track.
            float trackAlpha = TrackOpacity();
            if (float.IsNaN(_placedTrack) || Mathf.Abs(trackAlpha - _placedTrack) > 0.01f)
            {
                _back.color = new Color(1f, 1f, 1f, trackAlpha);
                _placedTrack = trackAlpha;
            }

            // The Display-tab transparency slider drives the plate's own alpha,
            // only on change, the portrait's PlateTintTick latch.
            float plateAlpha = PlateAlpha();
            if (float.IsNaN(_placedPlate) || Mathf.Abs(plateAlpha - _placedPlate) > 0.01f)
            {
                Color fill = PlateFill;
                fill.a = plateAlpha;
                _plateTop.color = fill;
                _plateAmount.color = fill;
                _placedPlate = plateAlpha;
            }

            bool borderOn = BorderOn();
            // The nullable latch is null after a rebuild, so the first tick always applies the
            // toggle.
            if (!_placedBorder.HasValue || _placedBorder.Value != borderOn)
            {
                _borderTop.enabled = borderOn;
                _borderBottom.enabled = borderOn;
                _borderLeft.enabled = borderOn;
                _borderRight.enabled = borderOn;
                _placedBorder = borderOn;
            }

            Color borderColor = BorderColor();
            if (!_placedBorderAlpha.HasValue
                || Mathf.Abs(borderColor.a - _placedBorderAlpha.Value) > 0.01f)
            {
                _borderTop.color = borderColor;
                _borderBottom.color = borderColor;
                _borderLeft.color = borderColor;
                _borderRight.color = borderColor;
                _placedBorderAlpha = borderColor.a;
            }

            float borderWidth = BorderThickness;
            // NaN after a rebuild. The width follows _scale, so a scale change also re-lays the
            // hairlines.
            if (float.IsNaN(_placedBorderWidth)
                || Mathf.Abs(borderWidth - _placedBorderWidth) > 0.01f)
            {
                PlaceBorder();
            }

            if (!_root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(true);
            }
        }

        // HudRoot._hotbar's FrameActions, else FrameQuiver.
        private static RectTransform Anchor()
        {
            EnsureLookup();
            RectTransform actions = Frame(_frameActions);
            RectTransform quiver = Frame(_frameQuiver);

            if (actions != null && actions.gameObject.activeInHierarchy)
            {
                return actions;
            }

            if (quiver != null && quiver.gameObject.activeInHierarchy)
            {
                return quiver;
            }

            // When neither frame is active, whichever one exists is returned, so Tick sees it is
            // inactive and hides the card.
            return actions != null ? actions : quiver;
        }

        /// <summary>
        /// The card's parent, or null when its anchor can't resolve: the skills
        /// HUD's shifted action slots row, the HUD root for the top corners, or
        /// the food bar's vitals fx frame for the overlay under the stack.
        /// </summary>
        private static RectTransform ParentFor(XpBarAnchor mode, RectTransform shift)
        {
            if (mode == XpBarAnchor.RightOfSlots)
            {
                return shift;
            }

            RectTransform root = HudLayout.UiRoot;
            if (root == null)
            {
                return null;
            }

            if (mode == XpBarAnchor.UnderFoodBar)
            {
                return root.Find("Food/fx/vitals") as RectTransform;
            }

            // Any mode other than RightOfSlots and UnderFoodBar is parented to the HUD root.
            return root;
        }

        private static bool FoodActive()
        {
            Transform root = HudLayout.UiRoot;
            Transform food = root != null ? root.Find("Food/fx/vitals/food") : null;
            return food != null && food.gameObject.activeInHierarchy;
        }

        private static RectTransform Frame(FieldInfo field)
        {
            if (field == null || _hotbarField == null)
            {
                return null;
            }

            // _hotbar is read as a static field, with a null target. A null hotbar or a missing
            // field returns null, which hides the hotbar card.
            object hotbar = _hotbarField.GetValue(null);
            return hotbar != null ? field.GetValue(hotbar) as RectTransform : null;
        }

        // World x of the rect's own right edge.
        private static float RightWorld(RectTransform rt)
        {
            return rt.TransformPoint(new Vector3(rt.rect.xMax, 0f, 0f)).x;
        }

        // The card's local point for the chosen mode. RightOfSlots is the
        // stock attachment: parented to the action slots frame, level. The
        // screen-corner modes convert the parent-local rect corner into the
        // shared parent frame, so one point works whatever the parent is.
        private static Vector2 AttachPoint(
            XpBarAnchor mode, RectTransform anchor, RectTransform parent,
            bool compact, float levelWidth, float amountWidth, float percentWidth,
            float padX, float padY, float bottomPad)
        {
            if (mode == XpBarAnchor.TopLeft)
            {
                // The root pivots at its left-middle, so half the card height is subtracted to put
                // the card's top padY below the parent's top. With yMax 430, padY 12 and a 36 px
                // card, the point's y is 430 - 12 - 18 = 400.
                float cardH = CardHeight(compact, bottomPad);

                // Parent XMin/YMax expressed in card-local space; center is
                // the midpoint.
                return new Vector2(
                    parent.rect.xMin + padX,
                    parent.rect.yMax - padY - cardH * 0.5f);
            }

            if (mode == XpBarAnchor.UnderFoodBar)
            {
                Transform root = HudLayout.UiRoot;
                Transform food = root != null ? root.Find("Food/fx/vitals/food") : null;

                if (food == null)
                {
                    // Tick has already hidden the card through FoodActive when this path is
                    // missing, so this return only guards the lookup.
                    return new Vector2(padX, 0f);
                }

                float localLeft = FoodContentLeft(food);
                float localBottom = FoodContentBottom(food);

                // Left and bottom are taken as two separate points because the leftmost and the
                // lowest child can differ. Only x of the first and y of the second are used.
                Vector3 worldCorner = food.TransformPoint(new Vector3(localLeft, 0f, 0f));
                Vector3 worldBottom = food.TransformPoint(new Vector3(0f, localBottom, 0f));

                Vector2 cornerLocal = (Vector2)parent.InverseTransformPoint(worldCorner);
                Vector2 bottomLocal = (Vector2)parent.InverseTransformPoint(worldBottom);

                return new Vector2(
                    cornerLocal.x + padX,
                    bottomLocal.y - padY - CardHeight(compact, bottomPad) * 0.5f);
            }

            float contentRight = ContentRight(anchor);

            Vector3 corner = anchor.TransformPoint(new Vector3(contentRight, 0f, 0f));
            Vector3 midline = anchor.TransformPoint(
                new Vector3(0f, anchor.rect.center.y, 0f));

            // Both points go through world space into the parent's frame, because the card is
            // parented to the shifted row rather than to the frame itself.
            Vector2 cornerShared = (Vector2)parent.InverseTransformPoint(corner);
            Vector2 midlineShared = (Vector2)parent.InverseTransformPoint(midline);

            // With the default PaddingY of 12, the card's middle sits exactly on the frame's
            // vertical midline. Each unit above 12 moves it up one unit.
            return new Vector2(
                cornerShared.x + padX,
                midlineShared.y + (padY - 12f));
        }

        // The right edge of the frame's real content, not the rect's rect.xMax
        // alone. Hotbar.Position04 offsets the frame so the content reads right
        // of the menu panels' anchor, which parks the rect's own xMax far past
        // the icons, out over the panels; the rightmost rect among the active
        // slot children is the true edge.
        private static float ContentRight(RectTransform frame)
        {
            float right = float.NegativeInfinity;

            for (int i = 0; i < frame.childCount; i++)
            {
                RectTransform child = frame.GetChild(i) as RectTransform;

                if (child == null || !child.gameObject.activeInHierarchy)
                {
                    continue;
                }

                right = Mathf.Max(right, child.rect.xMax + child.anchoredPosition.x);
            }

            // With no active slot, the frame's own xMax is used. Otherwise the result is capped at
            // xMax, so the slots can only pull the edge inward.
            return float.IsNegativeInfinity(right) ? frame.rect.xMax : Mathf.Min(right, frame.rect.xMax);
        }

        // Local left/bottom extent of the food gauge's own pieces, excluding our own overlay children. The vitals frame rect is symmetrically raised across
        // stat widths, but the food gauge still draws asymmetrically inside that
        // padded frame, so the rect's own edges are not the gauge's visible
        // corner.

        private static float FoodContentLeft(Transform food)
        {
            return FoodExtent(food, true);
        }

        private static float FoodContentBottom(Transform food)
        {
            return FoodExtent(food, false);
        }

        private static float FoodExtent(Transform food, bool left)
        {
            if (food == null)
            {
                return 0f;
            }

            RectTransform root = (RectTransform)food;
            float extent = float.PositiveInfinity;
            bool any = false;

            for (int i = 0; i < root.childCount; i++)
            {
                RectTransform child = root.GetChild(i) as RectTransform;

                if (child == null || !child.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Skip our own overlay children.
                if (child.name.StartsWith("CyveTix", System.StringComparison.Ordinal))
                {
                    continue;
                }

                any = true;
                // The extent is the smallest edge over the active children, so a single low or
                // far-left piece moves the whole card.
                float edge = left
                    ? child.anchoredPosition.x + child.rect.xMin
                    : child.anchoredPosition.y + child.rect.yMin;

                extent = Mathf.Min(extent, edge);
            }

            if (!any)
            {
                // When no child qualifies, the food rect's own edge is used.
                return left ? root.rect.xMin : root.rect.yMin;
            }

            return extent;
        }

        /// <summary>
        /// This height centres the card in the corner and under-food modes. At scale 1 the full
        /// card is 18 + 12 + 6 = 36. Compact is 15 + bottomPad, 19 with the default 4.
        /// </summary>
        private static float CardHeight(bool compact, float bottomPad)
        {
            float rowH = compact
                ? CompactRowHeight()
                : Mathf.Max(14f * _scale, LevelFont + 6f * _scale);

            if (compact)
            {
                return rowH + bottomPad;
            }

            float amountH = SmallFont + 2f * _scale;
            return rowH + amountH + NumbersPad;
        }

        private static float CompactRowHeight()
        {
            const float CompactPlateMinHeight = 11f;
            const float CompactPlatePadY = 3f;
            return Mathf.Max(CompactPlateMinHeight * _scale, LevelFont + CompactPlatePadY * _scale);
        }

        private static void Place(float levelWidth, float amountWidth, float percentWidth, bool compact, float barW, float bottomPad)
        {
            // The food gauge's own plate band, the pinion strip's sizing: the
            // card takes the taller of the label height and the height floor.
            float rowH = compact
                ? CompactRowHeight()
                : Mathf.Max(14f * _scale, LevelFont + 6f * _scale);
            // At scale 1, rowH is max(14, 12 + 6) = 18, or max(11, 12 + 3) = 15 when compact.
            // amountH is 10 + 2 = 12.
            float amountH = SmallFont + 2f * _scale;
            float numbersTotal = amountH + NumbersPad;

            float gap = compact ? InnerGap * 0.5f : InnerGap;
            float barGap = compact ? BarGap * 0.5f : BarGap;

            _barW = barW;

            // The width is the sum of the row's pieces from left to right. Full layout at scale 1
            // with a 40 px level and a 24 px percent: 7 + 40 + 8 + 100 + 6 + 24 + 7 = 192. Compact
            // halves both gaps and adds a gap plus the amount after the percent.
            float cardW = PadX + levelWidth + gap + barW
                + barGap + percentWidth + (compact ? gap + amountWidth : 0f)
                + PadX;

            // The XP fraction centred below, its own lower plate; the food
            // gauge's upper/lower split within the height. Skipped when
            // compact, where the amount sits inline to the right instead.
            float compactTaper = compact ? CompactTopTrim * _scale : 0f;
            // Full layout at scale 1: rowH 18 and amountH 12 give barCenterY = 18 * 0.25 + 6 =
            // 10.5 and numbersY = 10.5 - 9 - 9 = -7.5. The card then runs from 19.5 down to -16.5,
            // 36 px tall.
            float barCenterY = compact ? 0f : rowH * 0.25f + amountH * 0.5f;
            float numbersY = compact ? 0f : barCenterY - rowH * 0.5f - numbersTotal * 0.5f;

            // Alignment pads resolved by position in compact: inline labels no
            // longer need the amount's extra plate footprint, so the track stays
            // centered. The full-size layout keeps these bounds untouched.
            float barOuterOffset = -(rowH - BarHeight) * 0.5f + 1f * _scale;
            // Compact at scale 1: rowH 15, the 3 px taper and the default bottomPad of 4 give
            // cardTop = 7.5 - 3 = 4.5 and cardBottom = -7.5 - 4 = -11.5, a 16 px card.
            float cardTop = rowH * 0.5f + (compact ? -compactTaper : barCenterY);
            float cardBottom = compact ? -rowH * 0.5f - bottomPad : numbersY - numbersTotal * 0.5f;
            float cardCenterY = (cardTop + cardBottom) * 0.5f;
            float cardH = cardTop - cardBottom;
            float plateH = compact ? rowH + bottomPad - compactTaper : rowH;
            float textCenterY = compact ? cardCenterY : barCenterY;
            // The bar's y is relative to the top plate's centre. In the full layout textCenterY
            // equals barCenterY, so both layouts put the bar barOuterOffset below that centre. At
            // scale 1 that is -(18 - 6) * 0.5 + 1 = -5 px.
            float barY = compact ? barOuterOffset : barOuterOffset + barCenterY - textCenterY;
            // Label and bar x values are relative to the top plate's centre. That centre sits at
            // cardW / 2 from the root point, so -cardW / 2 is the card's left edge.
            float barX = -cardW * 0.5f + PadX + levelWidth + gap + barW * 0.5f;

            // The plate, its top ignoring the level/xp difference in height:
            // the key strip's plate, a ported pip overlay.
            _plateTop.rectTransform.localPosition = new Vector3(cardW * 0.5f, textCenterY, 0f);
            _plateTop.rectTransform.sizeDelta = new Vector2(cardW, plateH);

            // Level centred on the bar's vertical, the food gauge's bottom
            // label rule.
            _level.rectTransform.localPosition = new Vector3(
                -cardW * 0.5f + PadX + levelWidth * 0.5f, barY, 0f);
            _level.rectTransform.sizeDelta = new Vector2(levelWidth, rowH);

            _back.rectTransform.localPosition = new Vector3(barX, barY, 0f);
            _back.rectTransform.sizeDelta = new Vector2(barW, BarHeight);

            // Progress centred on the bar's vertical.
            _percent.rectTransform.localPosition = new Vector3(
                -cardW * 0.5f + PadX + levelWidth + gap + barW + barGap + percentWidth * 0.5f,
                barY,
                0f);
            _percent.rectTransform.sizeDelta = new Vector2(percentWidth, rowH);

            if (compact)
            {
                _amount.rectTransform.localPosition = new Vector3(
                    -cardW * 0.5f + PadX + levelWidth + gap + barW + barGap + percentWidth + gap + amountWidth * 0.5f,
                    barY, 0f);
                _amount.rectTransform.sizeDelta = new Vector2(amountWidth, rowH);
            }
            else
            {
                // The amount below the bar, starting at the bar's left edge.
                _plateAmount.rectTransform.localPosition = new Vector3(cardW * 0.5f, numbersY, 0f);
                _plateAmount.rectTransform.sizeDelta = new Vector2(cardW, numbersTotal);

                _amount.rectTransform.localPosition = new Vector3(
                    -cardW * 0.5f + PadX + levelWidth + gap + amountWidth * 0.5f,
                    NumbersPad * 0.5f,
                    0f);
                _amount.rectTransform.sizeDelta = new Vector2(amountWidth, amountH);
            }

            // The hairline traces the card's outer corners.
            _cardW = cardW;
            _cardTop = cardTop;
            _cardBottom = cardBottom;
            _cardCenterY = cardCenterY;
            _cardH = cardH;
            PlaceBorder();
        }

        private static bool Ensure(RectTransform parent)
        {
            // The card is current only under the same parent. A different parent, after a mode
            // switch or a HUD rebuild, gets a new card.
            if (_root != null && _root.parent == parent)
            {
                return true;
            }

            // A full rebuild reparents the whole HUD under a fresh root, and
            // before Tick's Hide runs that leaves our card stranded against
            // the old one: same name, double the labels, and the stale card
            // rendering black. Drop our own stranded copy before making the
            // current one.
            Transform stray = parent.Find(RootName);
            if (stray != null)
            {
                Object.Destroy(stray.gameObject);
            }

            // The card left under the previous parent goes too, or it would stay on screen.
            if (_root != null)
            {
                Object.Destroy(_root.gameObject);
            }

            // A skin rebuild destroys our elements with the old HUD without
            // OnDestroy, so the next Ensure must drop the compact latch and
            // the cover latches with the elements.
            _compactApplied = false;
            ReleaseCover();

            GameObject rootObject = new GameObject(
                RootName,
                typeof(RectTransform));
            rootObject.transform.SetParent(parent, false);
            rootObject.layer = parent.gameObject.layer;
            _root = rootObject.transform;

            // Kept out of any layout group on the parent.
            LayoutElement canvasIgnoreLayout = rootObject.AddComponent<LayoutElement>();
            canvasIgnoreLayout.ignoreLayout = true;

            // Its own canvas, sorted one above the parent's canvas, so the
            // card draws over the hotbar's own graphics.
            Canvas rootCanvas = parent.GetComponentInParent<Canvas>();
            Canvas cardCanvas = rootObject.AddComponent<Canvas>();
            cardCanvas.overrideSorting = true;
            // Override sorting at the parent canvas order plus one. With no parent canvas, the
            // card sorts at 1.
            cardCanvas.sortingOrder = (rootCanvas != null ? rootCanvas.sortingOrder : 0) + 1;
            _cardCanvas = cardCanvas;
            _cardParentCanvas = rootCanvas;

            RectTransform rt = (RectTransform)_root;

            // Left-middle anchor and pivot: one position serves every
            // attachment mode, the level label's left edge against it.
            // Center alignment actually shifted the right-of-slots card
            // inward by half its width.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0f, 0.5f);
            // Zero size makes the root a point. Every centre-anchored child is positioned relative
            // to that point.
            rt.sizeDelta = Vector2.zero;
            _root.localScale = Vector3.one;

            Debug.Log("[TalmeVik HUD Layout] XP bar built, v" + CyveTixPlugin.Version);

            // Two plates, the food gauge's own split: the top card takes the
            // level with the progress and a tight numbers pad, the bottom
            // card holds the XP fraction.
            _plateTop = MakePlate("plateTop", _root);
            _plateAmount = MakePlate("plateAmount", _root);

            // Hairlines, four edges of the card: above the level plate so
            // nothing paints over them, below the bar (a child of the plate).
            _borderTop = MakeLine("borderTop", _root);
            _borderBottom = MakeLine("borderBottom", _root);
            _borderLeft = MakeLine("borderLeft", _root);
            _borderRight = MakeLine("borderRight", _root);
            _placedBorder = null;
            _placedBorderWidth = float.NaN;
            _placedBorderAlpha = null;

            // The framed track with the fill overlay as its child, stretched
            // from the left edge by the fraction.
            _back = MakeImage("bar", _plateTop.transform);
            // Track strength comes from the track-opacity slider each tick, this
            // base only needs the frame's own white art (the food gauge's four-tone
            // mosaic, bottom-left lightest to top-right darkest): the track and
            // the bevel overlay both stay in the food gauge's light family.
            _back.color = Color.white;
            _back.sprite = BarFrame();
            _back.type = Image.Type.Sliced;
            // The fill is a child of the track, so it draws over the track and moves with it.
            _fill = MakeImage("fill", _back.transform);
            _fill.color = FillGold;

            _level = MakeLabel("level", _plateTop.transform, TextAlignmentOptions.Left, LevelFont);
            _percent = MakeLabel("percent", _plateTop.transform, TextAlignmentOptions.Left, SmallFont);
            _amount = MakeLabel("amount", _plateAmount.transform, TextAlignmentOptions.Center, SmallFont);

            CenterAll();

            RectTransform fillRt = _fill.rectTransform;
            // A left-middle anchor and pivot let sizeDelta.x grow the fill rightward from the
            // track's left edge.
            fillRt.anchorMin = new Vector2(0f, 0.5f);
            fillRt.anchorMax = new Vector2(0f, 0.5f);
            fillRt.pivot = new Vector2(0f, 0.5f);
            fillRt.anchoredPosition = new Vector2(1f, 0f);
            fillRt.sizeDelta = Vector2.zero;

            // A new card must be placed and every text re-pushed, whatever
            // the cached keys say.
            _placedRight = float.NaN;
            _placedLevelWidth = float.NaN;
            _placedAmountWidth = float.NaN;
            _placedPercentWidth = float.NaN;
            _placedScale = float.NaN;
            _placedPadX = float.NaN;
            _placedPadY = float.NaN;
            _placedBarW = float.NaN;
            _placedBottomPad = float.NaN;
            _placedText = "";
            _placedFill = float.NaN;
            _placedTrack = float.NaN;
            _placedPlate = float.NaN;
            _placedBorder = null;

            return true;
        }

        private static void SyncOrder()
        {
            if (_cardCanvas == null)
            {
                return;
            }

            // The stored parent canvas is re-resolved when it is missing or equals the root
            // canvas. The search starts at the card's parent, so the card's own canvas is never
            // returned.
            if (_cardParentCanvas == null
                || _cardParentCanvas == _cardCanvas.rootCanvas)
            {
                _cardParentCanvas = _cardCanvas.transform.parent != null
                    ? _cardCanvas.transform.parent.GetComponentInParent<Canvas>()
                    : null;

                // With no separate parent canvas, the current order is left as it is.
                if (_cardParentCanvas == null || _cardParentCanvas == _cardCanvas)
                {
                    return;
                }
            }

            int want = _cardParentCanvas.sortingOrder + 1;
            if (_cardCanvas.sortingOrder != want)
            {
                _cardCanvas.sortingOrder = want;
            }
        }

        private static string ColorText(Color c)
        {
            return "("
                + c.r.ToString("F2") + ","
                + c.g.ToString("F2") + ","
                + c.b.ToString("F2") + ","
                + c.a.ToString("F2") + ")";
        }

        /// <summary>
        /// This looks for a foreign HUD graphic lying over the card's top plate. If the graphic's
        /// root canvas sorts at or above ours, it is deactivated and latched in _coverTop. If it
        /// sorts below, it is tinted to the plate colour and latched in _cover. Latched graphics
        /// are re-checked on every poll. The scene scan runs at most once per ScanInterval, because
        /// FindObjectsOfType walks every active Graphic.
        /// </summary>
        private static void GuardCover()
        {
            if (_back == null)
            {
                return;
            }

            // A tinted cover that something has recoloured away from dark is tinted again. A cover
            // that now sits under MiniMap is dropped.
            if (_cover != null)
            {
                if (!HotbarScope(_cover.transform))
                {
                    _cover = null;
                }
                else if (!Blackened(_cover.color))
                {
                    PaintCover(_cover);
                }
            }

            // A hidden cover is kept off on every poll. It is switched back on and released once
            // it no longer passes HotbarScope.
            if (_coverTop != null)
            {
                if (!HotbarScope(_coverTop.transform))
                {
                    if (!_coverTop.gameObject.activeSelf)
                    {
                        _coverTop.gameObject.SetActive(true);
                    }
                    _coverTop = null;
                }
                else if (_coverTop.gameObject.activeSelf)
                {
                    _coverTop.gameObject.SetActive(false);
                }
            }

            if (Time.unscaledTime < _nextScan)
            {
                return;
            }
            _nextScan = Time.unscaledTime + ScanInterval;

            Canvas parentCanvas = _root.GetComponentInParent<Canvas>();
            Canvas rootCanvas = parentCanvas != null ? parentCanvas.rootCanvas : null;
            // Overlay canvases project with a null camera, which RectTransformUtility treats as
            // plain screen space.
            Camera worldCamera = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? rootCanvas.worldCamera
                : null;
            // int.MinValue, used when there is no canvas, makes every covering graphic count as
            // drawing over the card.
            int ourOrder = rootCanvas != null ? rootCanvas.sortingOrder : int.MinValue;

            Rect barScreen = ScreenRect(_plateTop.rectTransform, worldCamera);
            // A top plate smaller than 64 square screen pixels is not scanned, for example before
            // the first layout.
            if (barScreen.width * barScreen.height < 64f)
            {
                return;
            }

            RectTransform shift = HudLayout.HotbarShift;
            if (shift == null)
            {
                return;
            }

            Graphic[] graphics = Object.FindObjectsOfType<Graphic>();

            foreach (Graphic graphic in graphics)
            {
                if (graphic == null || graphic == _cover || graphic == _coverTop)
                {
                    continue;
                }

                if (!graphic.isActiveAndEnabled)
                {
                    continue;
                }

                Transform t = graphic.transform;
                if (!HotbarScope(t))
                {
                    continue;
                }

                Canvas ownerCanvas = graphic.canvas != null ? graphic.canvas.rootCanvas : null;
                // A candidate must sit under the shifted row or share our root canvas.
                bool hotbarScope = Under(t, shift) || (rootCanvas != null && ownerCanvas == rootCanvas);

                if (!hotbarScope)
                {
                    continue;
                }

                if (Under(t, _root))
                {
                    continue;
                }

                if (t == shift)
                {
                    continue;
                }

                Color color = graphic.color;
                // Near-invisible graphics, with alpha at or below 0.02, are ignored.
                if (color.a <= 0.02f)
                {
                    continue;
                }

                float fraction = CoverFraction(ScreenRect(graphic.rectTransform, worldCamera), barScreen);
                // At least 75% of the plate's screen area must be covered.
                if (fraction < 0.75f)
                {
                    continue;
                }

                string path = Path(graphic.transform);

                // A graphic with no canvas, or one sorting at or above ours, would draw on top, so
                // it is switched off. Only the first match in a scan is acted on.
                if (ownerCanvas == null || ownerCanvas.sortingOrder >= ourOrder)
                {
                    _coverTop = graphic;
                    graphic.gameObject.SetActive(false);
                    LogCover(path + " (draws over the card) col " + ColorText(color));
                    return;
                }

                _cover = graphic;
                PaintCover(graphic);
                LogCover(path + " (behind the card) was col " + ColorText(color));
                return;
            }
        }

        private static void LogCover(string message)
        {
            // Each distinct message is logged once. The set is never cleared.
            if (CoverLogged.Add(message))
            {
                Debug.Log("[TalmeVik HUD Layout] XP cover: fixed " + message);
            }
        }

        // Restores a latched cover graphic and zeroes its latch.
        private static void ReleaseCover()
        {
            if (_cover != null)
            {
                _cover = null;
            }

            if (_coverTop != null)
            {
                if (!_coverTop.gameObject.activeSelf)
                {
                    _coverTop.gameObject.SetActive(true);
                }
                _coverTop = null;
            }
        }

        private static void PaintCover(Graphic graphic)
        {
            // The graphic takes the plate's colour and keeps its own alpha, capped at 0.45.
            float alpha = Mathf.Min(graphic.color.a, 0.45f);
            graphic.color = new Color(PlateFill.r, PlateFill.g, PlateFill.b, alpha);
        }

        private static bool Blackened(Color color)
        {
            // The plate fill passes this test, so a cover that is already tinted is not tinted
            // again on each poll.
            return color.r <= 0.2f && color.g <= 0.2f && color.b <= 0.2f;
        }

        private static bool Warm(Color color)
        {
            return color.r >= 0.45f && color.g >= 0.3f && color.b <= 0.85f * color.g;
        }

        private static bool Under(Transform t, Transform ancestor)
        {
            // Ancestors more than 16 hops up are never matched.
            for (int hop = 0; t != null && hop < 16; hop++, t = t.parent)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool HotbarScope(Transform t)
        {
            // Only the nearest 24 levels are checked for MiniMap.
            for (int hop = 0; t != null && hop < 24; hop++, t = t.parent)
            {
                if (t.name == "MiniMap")
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the share of the bar covered by rect. A 200×40 plate with a 180×40 overlap gives
        /// 7200 / 8000 = 0.9. A rect under 1 px on either axis counts as 0.
        /// </summary>
        private static float CoverFraction(Rect rect, Rect bar)
        {
            float area = bar.width * bar.height;
            if (area <= 0f || rect.width < 1f || rect.height < 1f)
            {
                return 0f;
            }
            Rect inter = Rect.MinMaxRect(
                Mathf.Max(rect.xMin, bar.xMin),
                Mathf.Max(rect.yMin, bar.yMin),
                Mathf.Min(rect.xMax, bar.xMax),
                Mathf.Min(rect.yMax, bar.yMax));
            if (inter.width <= 0f || inter.height <= 0f)
            {
                return 0f;
            }
            return inter.width * inter.height / area;
        }

        /// <summary>
        /// Returns the axis-aligned screen bounds of the four corners, so a rotated rect yields its
        /// bounding box.
        /// </summary>
        private static Rect ScreenRect(RectTransform rt, Camera cam)
        {
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector2 p = RectTransformUtility.WorldToScreenPoint(cam, corners[i]);
                minX = Mathf.Min(minX, p.x);
                maxX = Mathf.Max(maxX, p.x);
                minY = Mathf.Min(minY, p.y);
                maxY = Mathf.Max(maxY, p.y);
            }
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        private static string Path(Transform t)
        {
            StringBuilder sb = new StringBuilder(64);
            List<string> segs = new List<string>(8);
            // Keeps at most the 8 nearest names, from the graphic upward.
            for (int hop = 0; t != null && hop < 8; hop++, t = t.parent)
            {
                segs.Add(t.name);
            }
            for (int i = segs.Count - 1; i >= 0; i--)
            {
                sb.Append(segs[i]);
                if (i > 0)
                {
                    sb.Append('/');
                }
            }
            return sb.ToString();
        }

        private static void KillLabelGlow()
        {
            Strip(_level);
            Strip(_percent);
            Strip(_amount);
        }

        /// <summary>
        /// Zeroes float and range effect properties, and the alpha of effect colours, on the
        /// label's shared material. Values already at zero are not written.
        /// </summary>
        private static void Strip(TextMeshProUGUI label)
        {
            Material m = label != null ? label.fontSharedMaterial : null;
            if (m == null || m.shader == null)
            {
                return;
            }

            Shader shader = m.shader;
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                string name = shader.GetPropertyName(i);
                if (!IsExtraEffect(name))
                {
                    continue;
                }

                ShaderPropertyType type = shader.GetPropertyType(i);
                if (type == ShaderPropertyType.Float || type == ShaderPropertyType.Range)
                {
                    if (m.HasFloat(name) && !Mathf.Approximately(m.GetFloat(name), 0f))
                    {
                        m.SetFloat(name, 0f);
                    }
                }
                else if (type == ShaderPropertyType.Color && m.HasColor(name))
                {
                    Color c = m.GetColor(name);
                    if (!Mathf.Approximately(c.a, 0f))
                    {
                        c.a = 0f;
                        m.SetColor(name, c);
                    }
                }
            }
        }

        /// <summary>
        /// A case-insensitive substring match, so names such as _GlowPower and _UnderlayColor both
        /// count.
        /// </summary>
        private static bool IsExtraEffect(string property)
        {
            string p = property.ToLowerInvariant();
            return p.Contains("glow")
                || p.Contains("underlay")
                || p.Contains("outline")
                || p.Contains("shiny")
                || p.Contains("reflect")
                || p.Contains("dilate")
                || p.Contains("bevel")
                || p.Contains("bump");
        }

        private static void CenterAll()
        {
            Center(_plateTop.rectTransform);
            Center(_plateAmount.rectTransform);
            Center(_borderTop.rectTransform);
            Center(_borderBottom.rectTransform);
            Center(_borderLeft.rectTransform);
            Center(_borderRight.rectTransform);
            Center(_back.rectTransform);
            Center(_level.rectTransform);
            Center(_percent.rectTransform);
            Center(_amount.rectTransform);
        }

        private static void Center(RectTransform rt)
        {
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
        }

        // The pinion strip's plate: one shared white pixel stretched over
        // the card, tinted to the plate fill.
        private static Image MakePlate(string name, Transform parent)
        {
            Image plate = MakeImage(name, parent);
            plate.sprite = PlateSprite();
            plate.color = PlateFill;
            return plate;
        }

        private static Sprite PlateSprite()
        {
            if (_plate != null)
            {
                return _plate;
            }

            // A 1×1 white texture at 1 pixel per unit. sizeDelta alone sets the plate's size, and
            // the colour comes only from the tint.
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.name = "CyveTix_XpPlate";

            tex.SetPixels32(new Color32[] { new Color32(255, 255, 255, 255) });
            tex.Apply();
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;

            Sprite sprite = Sprite.Create(
                tex,
                new Rect(0f, 0f, 1f, 1f),
                new Vector2(0.5f, 0.5f),
                1f);
            sprite.name = tex.name;
            _plate = sprite;
            return _plate;
        }

        // A gold border segment, the slot frame's hairline.
        private static Image MakeLine(string name, Transform parent)
        {
            Image line = MakeImage(name, parent);
            line.color = BorderGold;
            return line;
        }

        private static Image MakeImage(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            Image image = go.AddComponent<Image>();
            image.sprite = CharacterExtras.PixelSprite();
            image.raycastTarget = false;
            return image;
        }

        // One stable sliced frame for every card state; never cropped.
        private static Sprite BarFrame()
        {
            if (_barFrame != null)
            {
                return _barFrame;
            }

            // A 12×12 dark body with a 1 px rim. The (1,1,1,1) slice border keeps the rim at 1 px
            // at any size, and FullRect is the mesh type sliced images expect.
            Texture2D tex = new Texture2D(12, 12, TextureFormat.RGBA32, false);
            tex.name = "CyveTix_XpBarFrame";

            Color32 black = new Color(0f, 0f, 0f, 1f);
            Color32 bezel = new Color(0.08f, 0.08f, 0.09f, 1f);
            Color32[] pixels = new Color32[144];

            for (int y = 0; y < 12; y++)
            {
                for (int x = 0; x < 12; x++)
                {
                    // 1 px bezel rim around the black body.
                    bool ring = x < 1 || y < 1 || x >= 11 || y >= 11;
                    pixels[y * 12 + x] = ring ? bezel : black;
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply();
            tex.filterMode = FilterMode.Point;

            Sprite sprite = Sprite.Create(
                tex,
                new Rect(0f, 0f, 12f, 12f),
                new Vector2(0.5f, 0.5f),
                1f,
                0,
                SpriteMeshType.FullRect,
                new Vector4(1f, 1f, 1f, 1f));
            sprite.name = tex.name;
            _barFrame = sprite;
            return _barFrame;
        }

        private static TextMeshProUGUI MakeLabel(
            string name, Transform parent, TextAlignmentOptions align, float size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            label.raycastTarget = false;
            label.alignment = align;
            // No wrap and overflow: each label is sized from its preferred width on every layout,
            // so its text never wraps or gets cut.
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.fontSize = size;
            label.fontStyle = FontStyles.Bold;
            label.color = TextColor;
            CharacterExtras.CopyFoodBarFont(label);
            // Each new label overwrites the flag, so the last label made decides whether Tick
            // retries the font.
            _fontApplied = HasFoodFont(label);
            return label;
        }

        // The food gauge's own asset rather than the TMP default; anything
        // else (default asset, no font yet) keeps the font retry running.
        private static bool HasFoodFont(TextMeshProUGUI label)
        {
            return label != null
                && label.font != null
                && label.font != TMP_Settings.defaultFontAsset;
        }

        // Resolves HudRoot._hotbar and its frame fields once, by name.
        private static void EnsureLookup()
        {
            if (_lookup)
            {
                return;
            }

            // Latched before resolving, so a missing type or field is looked up only once. The
            // frames then stay null, and the hotbar card stays hidden.
            _lookup = true;

            System.Type hudRootType = AccessTools.TypeByName("SeneaLUI.Hud.HudRoot");
            if (hudRootType == null)
            {
                return;
            }

            _hotbarField = AccessTools.Field(hudRootType, "_hotbar");
            if (_hotbarField == null)
            {
                return;
            }

            System.Type hotbarType = _hotbarField.FieldType;
            _frameActions = AccessTools.Field(hotbarType, "FrameActions");
            _frameQuiver = AccessTools.Field(hotbarType, "FrameQuiver");
        }

        private static void Hide()
        {
            // Only deactivates the card. Caches and latches stay, so showing it again reuses the
            // same objects.
            if (_root != null && _root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(false);
            }
        }
    }
}
