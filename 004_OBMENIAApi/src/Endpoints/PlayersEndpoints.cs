/*
 * Registers the player HTTP API as one extension method on IEndpointRouteBuilder, attaching each
 * route under a shared /api/players group. Each route binds a verb and path to a handler method of
 * this partial class, then chains metadata: an endpoint name, a summary and the status codes and
 * body types for the OpenAPI description. Per-player routes carry an {id:guid} segment, so the
 * handler receives the player id already parsed as a Guid. The Produces calls only describe
 * responses for documentation. The handlers decide which status is actually returned.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using OBMENIA.Api.Contracts;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Endpoints for player management and control.
/// </summary>
public static partial class PlayersEndpoints
{
    /// <summary>
    /// Maps all player-related endpoints to the application.
    /// </summary>
    public static void MapPlayersEndpoints(this IEndpointRouteBuilder app)
    {
        // The group adds the /api/players prefix to every route below and tags them all Players,
        // so OpenAPI tools list them together. Changing the prefix here moves every URL at once.
        var group = app.MapGroup("/api/players").WithTags("Players");

        // An empty pattern maps the group root itself, so this route answers GET /api/players.
        // Produces<PlayerResponse[]> declares a JSON array body under status 200, the default when
        // no code is passed.
        group.MapGet("", ListPlayersAsync)
            .WithName("GetAllPlayers")
            .WithSummary("Get all players")
            .Produces<PlayerResponse[]>();

        // This route shares the root path with the list route, and only the verb separates them.
        // WithName sets the endpoint name used by link generation and by the OpenAPI document as
        // the operation id, so each name here should stay unique across the app.
        group.MapPost("", CreatePlayer)
            .WithName("CreatePlayer")
            .WithSummary("Create a new player")
            .Produces<PlayerResponse>(201)
            .Produces(400)
            .Produces(403)
            .Produces(409);

        // The :guid constraint lets routing match only segments that parse as a Guid. A request
        // such as /api/players/abc/name therefore matches no endpoint here and never reaches
        // RenamePlayer.
        group.MapPut("{id:guid}/name", RenamePlayer)
            .WithName("RenamePlayer")
            .WithSummary("Rename a player")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        // DELETE on the bare id path. It differs from the rename route both by verb and by having
        // no trailing segment.
        group.MapDelete("{id:guid}", DeletePlayer)
            .WithName("DeletePlayer")
            .WithSummary("Delete a player")
            .Produces(204)
            .Produces(403)
            .Produces(404);

        // Play, pause, stop and seek are separate POST actions on the same player id. Each is its
        // own named endpoint, so clients choose the action by path rather than by a body field.
        group.MapPost("{id:guid}/play", PlayPlayer)
            .WithName("PlayPlayer")
            .WithSummary("Start playback")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        group.MapPost("{id:guid}/pause", PausePlayer)
            .WithName("PausePlayer")
            .WithSummary("Pause playback")
            .Produces(204)
            .Produces(403)
            .Produces(404);

        group.MapPost("{id:guid}/stop", StopPlayer)
            .WithName("StopPlayer")
            .WithSummary("Stop playback")
            .Produces(204)
            .Produces(403)
            .Produces(404);

        group.MapPost("{id:guid}/seek", SeekPlayer)
            .WithName("SeekPlayer")
            .WithSummary("Seek to a specific position")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        // Volume and mute use PUT, while the transport actions above use POST. Both routes
        // document 400 for a rejected value.
        group.MapPut("{id:guid}/volume", SetPlayerVolume)
            .WithName("SetPlayerVolume")
            .WithSummary("Set player volume")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        group.MapPut("{id:guid}/mute", SetPlayerMute)
            .WithName("SetPlayerMute")
            .WithSummary("Set player mute state")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        group.MapPost("{id:guid}/load", LoadAudio)
            .WithName("LoadAudio")
            .WithSummary("Load a file or stream URL into the player")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        // Attach and detach are two POST routes on separate paths rather than one route with a
        // flag. Both list 400 alongside 403 and 404.
        group.MapPost("{id:guid}/attach-zones", AttachZones)
            .WithName("AttachZones")
            .WithSummary("Attach player to zones")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        group.MapPost("{id:guid}/detach-zones", DetachZones)
            .WithName("DetachZones")
            .WithSummary("Detach player from zones")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        // This route documents more status codes than any other in the group, including the 429
        // and 409 that its summary ties to SoundMachine players. The order of the Produces calls
        // does not matter to the description.
        group.MapPost("{id:guid}/next", NextTrack)
            .WithName("NextTrack")
            .WithSummary("Skip to next track (SoundMachine players: a skip limited to 6 per hour, 429 at the limit; 409 while a message plays)")
            .Produces(204)
            .Produces(400)
            .Produces(409)
            .Produces(429)
            .Produces(403)
            .Produces(404);

        // Unlike the 204 commands, like and dislike document a 200 response with a typed JSON
        // body. The 409 entry is listed for both of them.
        group.MapPost("{id:guid}/soundmachine/like", ToggleSoundMachineLike)
            .WithName("ToggleSoundMachineLike")
            .WithSummary("Toggle like on the current SoundMachine song")
            .Produces<SoundMachineLikeResponse>(200)
            .Produces(400)
            .Produces(403)
            .Produces(404)
            .Produces(409);

        group.MapPost("{id:guid}/soundmachine/dislike", DislikeSoundMachineTrack)
            .WithName("DislikeSoundMachineTrack")
            .WithSummary("Block the current SoundMachine song and skip it if allowed (6/h)")
            .Produces<SoundMachineDislikeResponse>(200)
            .Produces(400)
            .Produces(403)
            .Produces(404)
            .Produces(409);

        group.MapPost("{id:guid}/previous", PreviousTrack)
            .WithName("PreviousTrack")
            .WithSummary("Go to previous track in playlist (not available for SoundMachine players: 400)")
            .Produces(204)
            .Produces(400)
            .Produces(403)
            .Produces(404);

        group.MapPost("{id:guid}/goto", GotoTrack)
            .WithName("GotoTrack")
            .WithSummary("Jump to a specific track in playlist")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        group.MapPut("{id:guid}/playlist", SetPlaylist)
            .WithName("SetPlaylist")
            .WithSummary("Assign a playlist to the player")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        // This route answers 200 with a SetPlayerModeResponse body rather than 204.
        // WithDescription adds longer text next to the summary in OpenAPI. Only 403 and 404 are
        // listed as errors here.
        group.MapPut("{id:guid}/mode", SetPlayerMode)
            .WithName("SetPlayerMode")
            .WithSummary("Set the player's playback mode")
            .WithDescription("Sets playback mode for this player only. The player is first "
                + "moved onto its own working copy of the playlist, so the mode never "
                + "affects a saved library playlist or another player. Returns the "
                + "effective playlist id.")
            .Produces<SetPlayerModeResponse>(200)
            .Produces(403)
            .Produces(404);

        // The endpoint name EnsureEditablePlaylist differs from the handler name
        // EnsureEditableQueue. Clients and link generation see only the name given here, so
        // renaming the method leaves it unchanged.
        group.MapPost("{id:guid}/queue/ensure-editable", EnsureEditableQueue)
            .WithName("EnsureEditablePlaylist")
            .WithSummary("Ensure the player has an editable working playlist; forks a saved playlist to a transient copy so saved playlists are never mutated from the player queue")
            .Produces<EnsureEditableResponse>(200)
            .Produces(403)
            .Produces(404);

        // This route answers 200 with the updated PlayerResponse instead of an empty 204.
        group.MapPut("{id:guid}/input-source", SetInputSource)
            .WithName("SetInputSource")
            .WithSummary("Re-point an Input/Loopback player to a different input device + channel")
            .Produces<PlayerResponse>(200)
            .Produces(400)
            .Produces(403)
            .Produces(404);

        // The favorite, PFL, stream-url-hidden and failover routes list no 400. Crossfade, ducking
        // and AGC do list it.
        group.MapPut("{id:guid}/favorite", SetPlayerFavorite)
            .WithName("SetPlayerFavorite")
            .WithSummary("Toggle player favorite status")
            .Produces(204)
            .Produces(403)
            .Produces(404);

        group.MapPut("{id:guid}/pfl", SetPlayerPfl)
            .WithName("SetPlayerPfl")
            .WithSummary("Set player PFL (Pre-Fader Listen) state")
            .Produces(204)
            .Produces(403)
            .Produces(404);

        group.MapPut("{id:guid}/crossfade", SetPlayerCrossfade)
            .WithName("SetPlayerCrossfade")
            .WithSummary("Set player crossfade duration")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        group.MapPut("{id:guid}/stream-url-hidden", SetStreamUrlHidden)
            .WithName("SetStreamUrlHidden")
            .WithSummary("Set whether the stream URL is hidden in the UI")
            .Produces(204)
            .Produces(403)
            .Produces(404);

        group.MapPut("{id:guid}/failover", SetFailover)
            .WithName("SetFailover")
            .WithSummary("Enable/disable stream-outage failover to local backup tracks for a player")
            .Produces(204)
            .Produces(403)
            .Produces(404);

        group.MapPut("{id:guid}/ducking", SetDucking)
            .WithName("SetDucking")
            .WithSummary("Configure microphone auto-ducking (Input players attenuate others while live)")
            .Produces(204)
            .Produces(400)
            .Produces(403)
            .Produces(404);

        group.MapPut("{id:guid}/agc", SetAgc)
            .WithName("SetAgc")
            .WithSummary("Configure auto level (AGC) for a player: target loudness, max boost, speed, limiter")
            .Produces(204)
            .Produces(400)
            .Produces(403)
            .Produces(404);

        // The POST here and the DELETE below share one path and differ only by verb. Only the POST
        // lists 501 and a typed 200 body.
        group.MapPost("{id:guid}/attach-process", AttachProcess)
            .WithName("AttachProcess")
            .WithSummary("Attach a player to a target process for per-application loopback capture")
            .Produces<AttachProcessResponse>(200)
            .Produces(400)
            .Produces(403)
            .Produces(404)
            .Produces(501);

        group.MapDelete("{id:guid}/attach-process", DetachProcess)
            .WithName("DetachProcess")
            .WithSummary("Detach a ProcessLoopback player from its target process")
            .Produces(204)
            .Produces(403)
            .Produces(404);

        group.MapPut("{id:guid}/airplay-name", SetAirPlayName)
            .WithName("SetAirPlayName")
            .WithSummary("Set the name an AirPlay player advertises in the AirPlay picker")
            .Produces(204)
            .Produces(400)
            .Produces(403)
            .Produces(404);

        group.MapPut("{id:guid}/soundmachine-source", SetSoundMachineSource)
            .WithName("SetSoundMachineSource")
            .WithSummary("Switch a SoundMachine player to another station, mix or schedule (applies immediately if playing)")
            .Produces(204)
            .Produces(400)
            .Produces(403)
            .Produces(404);

        // Among the settings routes, only this one lists 409.
        group.MapPut("{id:guid}/soundmachine-account", SetSoundMachineAccount)
            .WithName("SetSoundMachineAccount")
            .WithSummary("Bind a SoundMachine player to another account (stops it first)")
            .Produces(204)
            .Produces(400)
            .Produces(403)
            .Produces(404)
            .Produces(409);

        group.MapPut("{id:guid}/airplay-follow-sender-volume", SetAirPlayFollowSenderVolume)
            .WithName("SetAirPlayFollowSenderVolume")
            .WithSummary("Let the AirPlay sender's volume slider drive the player volume")
            .Produces(204)
            .Produces(400)
            .Produces(403)
            .Produces(404);

        group.MapPut("{id:guid}/airplay-password", SetAirPlayPassword)
            .WithName("SetAirPlayPassword")
            .WithSummary("Set or clear the password required to connect to an AirPlay endpoint")
            .Produces(204)
            .Produces(400)
            .Produces(403)
            .Produces(404);

        // This is the only GET that takes a player id. Its 200 response is documented as
        // image/jpeg with no typed body, so OpenAPI clients treat it as raw bytes rather than
        // JSON.
        group.MapGet("{id:guid}/artwork", GetArtwork)
            .WithName("GetPlayerArtwork")
            .WithSummary("Current now-playing artwork sent by the AirPlay sender")
            .Produces(200, contentType: "image/jpeg")
            .Produces(403)
            .Produces(404);
    }
}
