/*
 * Shows a header whose content slides open and closed: when IsExpanded changes, the content
 * border's height animates between zero and its measured height, a translate transform slides it
 * by ExpansionOffset, and a chevron rotates between 0 and -180 degrees. OnApplyTemplate finds the
 * parts and applies the state without animation; later changes animate only when ShouldAnimate
 * allows, otherwise they snap. Two version counters let each Completed handler see whether its
 * animation is still the latest, so toggling mid-animation keeps stale handlers from overwriting
 * newer state.
 */
#pragma warning disable CA1416 // Platform-specific APIs
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ZalroRia.Controls
{
    [TemplatePart(Name = ContentBorderPartName, Type = typeof(FrameworkElement))]
    [TemplatePart(Name = ContentSurfacePartName, Type = typeof(FrameworkElement))]
    [TemplatePart(Name = ChevronRotationPartName, Type = typeof(RotateTransform))]
    public class ExpandableViewControl : HeaderedContentControl
    {
        /// <summary>
        /// Template part names; without the border part no expansion is applied, while the surface
        /// and rotation parts may be left out.
        /// </summary>
        private const string ContentBorderPartName = "PART_ContentBorder";
        private const string ContentSurfacePartName = "PART_ContentSurface";
        private const string ChevronRotationPartName = "PART_ChevronRotation";

        /// <summary>
        /// Read-only: only this class can set IsContentVisible, through the key.
        /// </summary>
        private static readonly DependencyPropertyKey IsContentVisiblePropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(IsContentVisible), typeof(bool), typeof(ExpandableViewControl),
            new PropertyMetadata(false));

        public static readonly DependencyProperty IsContentVisibleProperty = IsContentVisiblePropertyKey.DependencyProperty;

        /// <summary>
        /// Duration.Automatic or Forever, or a zero span, turns animation off, as ShouldAnimate
        /// checks.
        /// </summary>
        public static readonly DependencyProperty ExpandCollapseDurationProperty = DependencyProperty.Register(
            nameof(ExpandCollapseDuration), typeof(Duration), typeof(ExpandableViewControl),
            new PropertyMetadata(new Duration(TimeSpan.FromMilliseconds(180))));

        /// <summary>
        /// Distance the content sits above its resting place at the start of an expansion and end
        /// of a collapse; with the default 4 it slides between Y -4 and 0.
        /// </summary>
        public static readonly DependencyProperty ExpansionOffsetProperty = DependencyProperty.Register(
            nameof(ExpansionOffset), typeof(double), typeof(ExpandableViewControl),
            new PropertyMetadata(4d));

        public static readonly DependencyProperty IconTemplateProperty = DependencyProperty.Register(
            nameof(IconTemplate), typeof(DataTemplate), typeof(ExpandableViewControl),
            new PropertyMetadata(null));

        public static readonly DependencyProperty FooterProperty = DependencyProperty.Register(
            nameof(Footer), typeof(object), typeof(ExpandableViewControl),
            new PropertyMetadata(null));

        /// <summary>
        /// Binds two-way by default so a binding receives changes made on the control; every change
        /// goes through OnIsExpandedChanged.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
            nameof(IsExpanded), typeof(bool), typeof(ExpandableViewControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsExpandedChanged));

        public Duration ExpandCollapseDuration
        {
            get => (Duration)GetValue(ExpandCollapseDurationProperty);
            set => SetValue(ExpandCollapseDurationProperty, value);
        }

        public double ExpansionOffset
        {
            get => (double)GetValue(ExpansionOffsetProperty);
            set => SetValue(ExpansionOffsetProperty, value);
        }

        public DataTemplate IconTemplate
        {
            get => (DataTemplate)GetValue(IconTemplateProperty);
            set => SetValue(IconTemplateProperty, value);
        }

        public object Footer
        {
            get => GetValue(FooterProperty);
            set => SetValue(FooterProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        /// <summary>
        /// True from the start of an expansion until a collapse completes, so it stays true during
        /// the collapse animation.
        /// </summary>
        public bool IsContentVisible => (bool)GetValue(IsContentVisibleProperty);

        private FrameworkElement _contentBorder;
        private FrameworkElement _contentSurface;
        private RotateTransform _chevronRotation;
        /// <summary>
        /// Bumped at each height animation start and each snap; a Completed handler compares its
        /// captured value and returns when it differs, e.g. an expand starts version 3, a collapse
        /// makes it 4, so the expand's handler does nothing.
        /// </summary>
        private int _animationVersion;
        private int _chevronAnimationVersion;
        /// <summary>
        /// Full height measured at the last animated expansion; a collapse pins the surface to it
        /// so the content keeps its size while the border shrinks, and a snap to collapsed resets
        /// it to 0.
        /// </summary>
        private double _contentSurfaceHeight;

        /// <summary>
        /// A part missing from the template leaves its field null; the non-animated apply then sets
        /// the initial state to match IsExpanded, including a value set before the template
        /// arrived.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _contentBorder = GetTemplateChild(ContentBorderPartName) as FrameworkElement;
            _contentSurface = GetTemplateChild(ContentSurfacePartName) as FrameworkElement;
            _chevronRotation = GetTemplateChild(ChevronRotationPartName) as RotateTransform;
            ApplyExpansionState(animate: false);
            ApplyChevronState(animate: false);
        }

        /// <summary>
        /// Can fire before the template is applied; the Apply methods then return early and
        /// OnApplyTemplate applies the state later.
        /// </summary>
        private static void OnIsExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ExpandableViewControl control = (ExpandableViewControl)d;
            control.ApplyExpansionState(animate: true);
            control.ApplyChevronState(animate: true);
        }

        private void ApplyExpansionState(bool animate)
        {
            if (_contentBorder == null)
            {
                return;
            }

            if (!ShouldAnimate(animate))
            {
                ApplyExpansionStateImmediately();
                return;
            }

            if (IsExpanded)
            {
                AnimateExpansion();
            }
            else
            {
                AnimateCollapse();
            }
        }

        private void ApplyChevronState(bool animate)
        {
            if (_chevronRotation == null)
            {
                return;
            }

            // Bumped even when snapping, so a pending Completed handler from an earlier rotation
            // sees a newer version and leaves the snapped angle alone.
            int animationVersion = ++_chevronAnimationVersion;
            double targetAngle = IsExpanded ? -180 : 0;
            if (!ShouldAnimate(animate))
            {
                // An active animation overrides the local Angle, so it must be removed before the
                // target angle takes effect.
                _chevronRotation.BeginAnimation(RotateTransform.AngleProperty, null);
                _chevronRotation.Angle = targetAngle;
                return;
            }

            // Read the current, possibly mid-animation angle, then drop the animation and keep
            // that angle as the base, so the new rotation starts where the old one stopped; e.g.
            // if a collapse reached -90 when expanded again, the rotation runs from -90 to -180.
            double fromAngle = _chevronRotation.Angle;
            _chevronRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            _chevronRotation.Angle = fromAngle;
            DoubleAnimation animation = new(fromAngle, targetAngle, ExpandCollapseDuration)
            {
                EasingFunction = new CubicEase
                {
                    EasingMode = EasingMode.EaseInOut
                }
            };
            // On finishing, replace the held animation value with a plain local Angle, unless a
            // newer rotation has started.
            animation.Completed += (_, _) =>
            {
                if (animationVersion != _chevronAnimationVersion)
                {
                    return;
                }

                _chevronRotation.BeginAnimation(RotateTransform.AngleProperty, null);
                _chevronRotation.Angle = targetAngle;
            };

            _chevronRotation.BeginAnimation(RotateTransform.AngleProperty, animation, HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Snaps instead when not asked to animate, when the control isn't loaded, when the system
        /// turns client-area animations off, or when the duration has no positive time span.
        /// </summary>
        private bool ShouldAnimate(bool animate)
        {
            return animate &&
                IsLoaded &&
                SystemParameters.ClientAreaAnimation &&
                ExpandCollapseDuration.HasTimeSpan &&
                ExpandCollapseDuration.TimeSpan > TimeSpan.Zero;
        }

        private void AnimateExpansion()
        {
            int animationVersion = ++_animationVersion;
            TranslateTransform translateTransform = GetTranslateTransform();
            // Read before clearing animations so a collapse in progress is continued from its
            // current height and offset; a hidden border starts at height 0 and offset
            // -ExpansionOffset.
            double fromHeight = _contentBorder.Visibility == Visibility.Visible ? _contentBorder.ActualHeight : 0;
            double fromOffsetY = _contentBorder.Visibility == Visibility.Visible ? translateTransform.Y : -ExpansionOffset;

            ClearAnimations(translateTransform);
            SetValue(IsContentVisiblePropertyKey, true);
            _contentBorder.Visibility = Visibility.Visible;
            // NaN restores automatic sizing, and UpdateLayout forces a layout pass so ActualHeight
            // below is the content's full height.
            _contentBorder.Height = double.NaN;
            SetContentSurfaceHeight(double.NaN);
            translateTransform.Y = 0;
            _contentBorder.UpdateLayout();

            double targetHeight = _contentBorder.ActualHeight;
            // Empty content has no height to animate to, so expand without animation.
            if (targetHeight <= 0)
            {
                ApplyExpansionStateImmediately();
                return;
            }

            // Pin the surface at full height, then drop the border back to the start height; e.g.
            // 120-high content starting collapsed animates height 0 to 120 and Y -4 to 0 over 180
            // ms.
            _contentSurfaceHeight = targetHeight;
            SetContentSurfaceHeight(targetHeight);
            _contentBorder.Height = fromHeight;
            translateTransform.Y = fromOffsetY;

            CubicEase easing = new()
            {
                EasingMode = EasingMode.EaseOut
            };
            DoubleAnimation heightAnimation = new(fromHeight, targetHeight, ExpandCollapseDuration)
            {
                EasingFunction = easing
            };
            // When finished, still current and still expanded, return to automatic sizing so later
            // content changes can resize the border.
            heightAnimation.Completed += (_, _) =>
            {
                if (animationVersion != _animationVersion || !IsExpanded)
                {
                    return;
                }

                ClearAnimations(translateTransform);
                _contentBorder.Height = double.NaN;
                SetContentSurfaceHeight(double.NaN);
                translateTransform.Y = 0;
            };

            // SnapshotAndReplace starts from the current animated value and replaces any running
            // animation.
            _contentBorder.BeginAnimation(HeightProperty, heightAnimation, HandoffBehavior.SnapshotAndReplace);
            translateTransform.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(fromOffsetY, 0, ExpandCollapseDuration)
                {
                    EasingFunction = easing
                },
                HandoffBehavior.SnapshotAndReplace);
        }

        private void AnimateCollapse()
        {
            int animationVersion = ++_animationVersion;
            TranslateTransform translateTransform = GetTranslateTransform();
            double fromHeight = _contentBorder.ActualHeight;
            double fromOffsetY = translateTransform.Y;

            // Nothing visible to shrink, so collapse at once.
            if (_contentBorder.Visibility != Visibility.Visible || fromHeight <= 0)
            {
                ApplyExpansionStateImmediately();
                return;
            }

            ClearAnimations(translateTransform);
            // _contentSurfaceHeight is 0 when the control was expanded without animation, for
            // example at template load; the current height is used then.
            SetContentSurfaceHeight(_contentSurfaceHeight > 0 ? _contentSurfaceHeight : fromHeight);
            _contentBorder.Height = fromHeight;
            translateTransform.Y = fromOffsetY;

            CubicEase easing = new()
            {
                EasingMode = EasingMode.EaseIn
            };
            DoubleAnimation heightAnimation = new(fromHeight, 0, ExpandCollapseDuration)
            {
                EasingFunction = easing
            };
            // The collapsed state, with IsContentVisible false and the border Collapsed, is
            // applied only after the height reaches 0 and no expand has started since.
            heightAnimation.Completed += (_, _) =>
            {
                if (animationVersion != _animationVersion || IsExpanded)
                {
                    return;
                }

                ApplyExpansionStateImmediately();
            };

            _contentBorder.BeginAnimation(HeightProperty, heightAnimation, HandoffBehavior.SnapshotAndReplace);
            translateTransform.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(fromOffsetY, -ExpansionOffset, ExpandCollapseDuration)
                {
                    EasingFunction = easing
                },
                HandoffBehavior.SnapshotAndReplace);
        }

        private void ApplyExpansionStateImmediately()
        {
            // Bump the version so any pending Completed handler from a running animation is
            // ignored.
            _animationVersion++;

            TranslateTransform translateTransform = GetTranslateTransform();
            ClearAnimations(translateTransform);

            SetValue(IsContentVisiblePropertyKey, IsExpanded);
            // Automatic height and zero offset leave the border at its natural layout once
            // visible.
            _contentBorder.Visibility = IsExpanded ? Visibility.Visible : Visibility.Collapsed;
            _contentBorder.Height = double.NaN;
            SetContentSurfaceHeight(double.NaN);
            if (!IsExpanded)
            {
                _contentSurfaceHeight = 0;
            }

            translateTransform.Y = 0;
        }

        private void SetContentSurfaceHeight(double height)
        {
            if (_contentSurface != null)
            {
                _contentSurface.Height = height;
            }
        }

        /// <summary>
        /// Reuses an existing TranslateTransform; any other RenderTransform on the border is
        /// replaced with a new TranslateTransform.
        /// </summary>
        private TranslateTransform GetTranslateTransform()
        {
            if (_contentBorder.RenderTransform is TranslateTransform existingTransform)
            {
                return existingTransform;
            }

            TranslateTransform translateTransform = new();
            _contentBorder.RenderTransform = translateTransform;
            return translateTransform;
        }

        private void ClearAnimations(TranslateTransform translateTransform)
        {
            // Passing null removes the animation so local Height and Y values set afterwards take
            // effect.
            _contentBorder.BeginAnimation(HeightProperty, null);
            translateTransform.BeginAnimation(TranslateTransform.YProperty, null);
        }
    }
}
