/*
 * States an AirPlay session can report; Idle is the zero value.
 */
namespace OBMENIA.Core.Domain.Enums;

public enum AirPlaySessionState
{
    Idle,
    Advertising,
    Connected,
    Error
}
