/*
 * Plain value types and enums that describe a window accent setting. Field order and field sizes
 * define a fixed memory layout, so reordering or retyping any field changes that layout.
 */
using System;

namespace ObroLio.Resources.UserControls.Dialog.Views;

internal struct AccentPolicy
{
    public AccentState AccentState;
    public int AccentFlags;
    public int GradientColor;
    public int AnimationId;
}

internal enum AccentState
{
    ACCENT_DISABLED = 0,
    ACCENT_ENABLE_GRADIENT = 1,
    ACCENT_ENABLE_TRANSPARENTGRADIENT = 2,
    ACCENT_ENABLE_BLURBEHIND = 3,
    ACCENT_INVALID_STATE = 4
}

internal enum WindowCompositionAttribute
{
    WCA_ACCENT_POLICY = 19
}

internal struct WindowCompositionAttributeData
{
    public WindowCompositionAttribute Attribute;
    public IntPtr Data;
    public int SizeOfData;
}
