/*
 * Settings choices for the indicator's screen position and the overall appearance.
 */
namespace CommercialDictation.Domain;

public enum IndicatorPosition
{
    BottomCenter,
    BottomRight,
    BottomLeft,
    TopCenter
}

public enum Appearance
{
    System,
    Light,
    Dark
}
