/*
 * Whether a jingle is aimed at players or at zones.
 */
namespace OBMENIA.Core.Domain.Enums;

public enum JingleTargetType
{
    Players,
    Zones
}
