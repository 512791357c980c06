/*
 * Sizes a bordered frame to a fixed width-to-height ratio taken from
 * ImageCropSize.CommunityBanner.Aspect, so its height always follows the width it is offered.
 */
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

/// <summary>
/// 社区详情横幅的固定宽高比参考框。
///
/// 宽高比单点定义在 <see cref="ImageCropSize.CommunityBanner"/>；
/// 横幅与裁剪框共用同一数值，避免两处比例各自有源引发的偏差。
/// </summary>
public sealed class CommunityBannerFrame : Border
{
    /// <summary>在可用宽度内按横幅宽高比自测；无约束宽度时沿用基类测量。</summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width, for example inside a horizontal StackPanel, gives no ratio to apply,
        // so the base measurement is used unchanged.
        if (!double.IsFinite(availableSize.Width))
            return base.MeasureOverride(availableSize);
        // Height is width divided by the aspect, so an aspect of 4 with 800 available gives 200.
        var size = new Size(availableSize.Width,
            availableSize.Width / ImageCropSize.CommunityBanner.Aspect);
        // The child is measured against the same fixed slot, but the frame's desired size stays
        // the computed size whatever the child asks for.
        base.MeasureOverride(size);
        return size;
    }
}
