/*
 * Serves the player listing over HTTP and returns either 401 or a 200 carrying an array of player
 * responses. The handler gates on the auth context, loads every player from the player manager,
 * and lets the auth context narrow them to those the bearer may see, matching by player id. It
 * then queries the manager again for each remaining player's duration and flattens the player and
 * that duration into the wire response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Api.Endpoints;

//
// Endpoints/PlayersEndpoints.cs — the REST surface for player listing.
//
public static partial class PlayersEndpoints
{
    //
    // ListPlayersAsync
    // ----------------
    // Returns every player the bearer may see, each with its current
    // duration looked up from the player manager.
    //
    public static async Task<Results<Ok<PlayerResponse[]>, UnauthorizedHttpResult>>
        ListPlayersAsync([FromServices] AuthContext authContext,
            [FromServices] IPlayerManager playerManager)
    {
        // A true result from RequireAuth ends the request with 401 before any player is loaded.
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        var players = await playerManager.GetAllAsync();
        // The selector hands FilterPlayers each player's Id, so visibility is decided by id.
        var visible = authContext.FilterPlayers(players, p => p.Id);

        // The duration lookups are awaited one at a time, so a request costs one extra call per
        // visible player and the list keeps the filtered order.
        var list = new List<PlayerResponse>();
        foreach (var p in visible)
        {
            // A null duration is passed through, so Duration is serialized as null rather than
            // zero.
            var dur = await playerManager.GetDurationAsync(p.Id);
            // Enums go out as names. A None stop reason, a null nullable enum, and the sound
            // machine source kind on any player whose type isn't SoundMachine all become null.
            // Volume is sent both as its raw value and converted by ZonesEndpoints.ToWireDecibels,
            // and Position is sent as total seconds; for example, 90 seconds becomes 90.0.
            list.Add(new PlayerResponse
            {
                Id = p.Id,
                Name = p.Name,
                Type = p.Type.ToString(),
                State = p.State.ToString(),
                LastStopReason = p.LastStopReason == StopReason.None ? null : p.LastStopReason.ToString(),
                Volume = p.Volume.Value,
                VolumeDb = ZonesEndpoints.ToWireDecibels(p.Volume.Value),
                IsMuted = p.IsMuted,
                CrossfadeDuration = p.CrossfadeDuration,
                CurrentTrack = p.CurrentTrack,
                CurrentTitle = p.CurrentTitle,
                CurrentArtist = p.CurrentArtist,
                CurrentTrackPath = p.CurrentTrackPath,
                StationName = p.StationName,
                Position = p.Position.TotalSeconds,
                Duration = dur?.TotalSeconds,
                PlaylistId = p.PlaylistId,
                InputDeviceId = p.InputDeviceId,
                ChannelIndex = p.ChannelIndex,
                IsStereoInput = p.IsStereoInput,
                IsPflEnabled = p.IsPflEnabled,
                IsFavorite = p.IsFavorite,
                IsStreamUrlHidden = p.IsStreamUrlHidden,
                IsFailoverEnabled = p.IsFailoverEnabled,
                IsOnBackup = p.IsOnBackup,
                AutoDuckOthers = p.AutoDuckOthers,
                DuckLevel = p.DuckLevel,
                DuckFadeMs = p.DuckFadeMs,
                Agc = AgcDto.From(p.Agc),
                ProcessName = p.ProcessName,
                ProcessPidHint = p.ProcessPidHint,
                ProcessAttachmentState = p.ProcessAttachmentState?.ToString(),
                AirPlayName = p.AirPlayName,
                AirPlayFollowSenderVolume = p.AirPlayFollowSenderVolume,
                AirPlaySessionState = p.AirPlaySessionState?.ToString(),
                AirPlaySenderName = p.AirPlaySenderName,
                AirPlayError = p.AirPlayError,
                HasArtwork = p.AirPlayHasArtwork,
                AirPlayHasPassword = p.AirPlayHasPassword,
                SoundMachineAccountId = p.SoundMachineAccountId,
                SoundMachineSourceKind = p.Type == SourceType.SoundMachine
                    ? p.SoundMachineSourceKind.ToString()
                    : null,
                SoundMachineSourceId = p.SoundMachineSourceId,
                SoundMachineSourceName = p.SoundMachineSourceName,
                SoundMachineTrackLiked = p.SoundMachineTrackLiked,
                SoundMachineTrackIsMessage = p.SoundMachineTrackIsMessage,
                SoundMachineState = p.SoundMachineState?.ToString(),
                SoundMachineError = p.SoundMachineError,
                CurrentArtworkUrl = p.CurrentArtworkUrl,
            });
        }
        // If no players are visible, the response is still 200 with an empty array.
        return TypedResults.Ok(list.ToArray());
    }
}
