/*
 * Maximum subtracts the fixed widths, the clamped sidebar and the 320 main view from the window
 * width, then keeps the result within 220 to 320; a 900 window with a 250 sidebar gives 254.
 * Resolve clamps the request to that range and uses 240 for non-finite values.
 */
namespace Cydario.Core;

/// <summary>成员侧栏展开宽度规则，消息主视窗至少保持 320px。</summary>
public static class MemberRailWidth
{
    public static double Maximum(double windowWidth, double sidebarWidth) =>
        Math.Clamp(windowWidth - 72 - Math.Clamp(sidebarWidth, 200, 400) - 4 - 320, 220, 320);
    public static double Resolve(double desired, double windowWidth, double sidebarWidth) =>
        Math.Clamp(double.IsFinite(desired) ? desired : 240, 220, Maximum(windowWidth, sidebarWidth));
}
