/*
 * Access roles; Viewer is the zero value, so an unset role defaults to it.
 */
namespace OBMENIA.Core.Domain.Enums;

public enum UserRole
{
    Viewer,
    Operator,
    Admin
}
