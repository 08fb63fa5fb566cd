/*
 * Sources that can trigger ducking: a microphone or a jingle.
 */
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Events;

public enum DuckingCause
{
    Microphone,
    Jingle
}
