/*
 * Option sets for prayer-time calculation (method, Asr method, high-latitude rule) and the daily
 * times, listed in day order from Fajr to Isha.
 */
namespace OBMENIA.Core.Domain.Enums;

public enum PrayerCalculationMethod
{
    MWL,
    ISNA,
    Egyptian,
    Karachi,
    UmmAlQura,
    Dubai,
    Tehran,
    Jafari
}

public enum AsrMethod
{
    Standard,
    Hanafi
}

public enum HighLatitudeRule
{
    None,
    MidNight,
    OneSeventh,
    AngleBased
}

public enum Prayer
{
    Fajr,
    Sunrise,
    Dhuhr,
    Asr,
    Maghrib,
    Isha
}
