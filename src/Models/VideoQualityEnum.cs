/*
 * Nine quality levels in declaration order, with Auto last at value eight.
 */
namespace ObroLio.Resources.Models;

public enum VideoQualityEnum
{
    ORG,
    EightK,
    FourK,
    TwoK,
    OneK,
    SevenP,
    FourP,
    ThreeP,
    Auto
}
