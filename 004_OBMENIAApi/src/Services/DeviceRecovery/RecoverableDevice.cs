using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Services.DeviceRecovery;

/// <summary>
/// An output device the recovery service may re-open.
/// </summary>
internal sealed record RecoverableDevice(Guid Id, string Name, DeviceType DeviceType);
