#pragma warning disable CS8669
#nullable disable annotations // Workaround for https://github.com/dotnet/runtime/issues/113545

#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable is assigned but never used
#pragma warning disable CS8601 // Possible null reference assignment (can happen via helper methods for reference types)
#pragma warning disable CS8602 // Dereference of a possibly null reference (can happen via helper methods for reference types)
#pragma warning disable CS8625 // Cannot convert null literal to non-nullable reference type (same reason)

namespace OBMENIA.Core.Serialization
{
    using global::OBMENIA.Core.Abstractions;
    using global::OBMENIA.Core.Domain.Entities;
    using global::OBMENIA.Core.Domain.Enums;
    using global::OBMENIA.Core.Domain.ValueObjects;
    using global::OBMENIA.Core.Events;
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public partial class ObmeniaJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.MediaFile>> Create_ListMediaFile(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<global::OBMENIA.Core.Domain.Entities.MediaFile>>(options, out JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.MediaFile>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<global::OBMENIA.Core.Domain.Entities.MediaFile>> objectInfo = new()
                {
                    ObjectCreator = static () => new List<global::OBMENIA.Core.Domain.Entities.MediaFile>(),
                    SerializeHandler = ListMediaFileSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<global::OBMENIA.Core.Domain.Entities.MediaFile>, global::OBMENIA.Core.Domain.Entities.MediaFile>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListMediaFileSerializeHandler(Utf8JsonWriter writer, List<global::OBMENIA.Core.Domain.Entities.MediaFile> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                MediaFileSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }
        public JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.Player>> ListPlayer
        {
            get => _ListPlayer ?? (_ListPlayer = (JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.Player>>)Options.GetTypeInfo(typeof(List<global::OBMENIA.Core.Domain.Entities.Player>)));
        }

        private JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.Player>> Create_ListPlayer(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<global::OBMENIA.Core.Domain.Entities.Player>>(options, out JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.Player>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<global::OBMENIA.Core.Domain.Entities.Player>> objectInfo = new()
                {
                    ObjectCreator = static () => new List<global::OBMENIA.Core.Domain.Entities.Player>(),
                    SerializeHandler = ListPlayerSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<global::OBMENIA.Core.Domain.Entities.Player>, global::OBMENIA.Core.Domain.Entities.Player>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListPlayerSerializeHandler(Utf8JsonWriter writer, List<global::OBMENIA.Core.Domain.Entities.Player> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                PlayerSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }
        public JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.Playlist>> ListPlaylist
        {
            get => _ListPlaylist ?? (_ListPlaylist = (JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.Playlist>>)Options.GetTypeInfo(typeof(List<global::OBMENIA.Core.Domain.Entities.Playlist>)));
        }

        private JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.Playlist>> Create_ListPlaylist(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<global::OBMENIA.Core.Domain.Entities.Playlist>>(options, out JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.Playlist>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<global::OBMENIA.Core.Domain.Entities.Playlist>> objectInfo = new()
                {
                    ObjectCreator = static () => new List<global::OBMENIA.Core.Domain.Entities.Playlist>(),
                    SerializeHandler = ListPlaylistSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<global::OBMENIA.Core.Domain.Entities.Playlist>, global::OBMENIA.Core.Domain.Entities.Playlist>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListPlaylistSerializeHandler(Utf8JsonWriter writer, List<global::OBMENIA.Core.Domain.Entities.Playlist> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                PlaylistSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }
        public JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.RadioStation>> ListRadioStation
        {
            get => _ListRadioStation ?? (_ListRadioStation = (JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.RadioStation>>)Options.GetTypeInfo(typeof(List<global::OBMENIA.Core.Domain.Entities.RadioStation>)));
        }

        private JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.RadioStation>> Create_ListRadioStation(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<global::OBMENIA.Core.Domain.Entities.RadioStation>>(options, out JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.RadioStation>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<global::OBMENIA.Core.Domain.Entities.RadioStation>> objectInfo = new()
                {
                    ObjectCreator = static () => new List<global::OBMENIA.Core.Domain.Entities.RadioStation>(),
                    SerializeHandler = ListRadioStationSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<global::OBMENIA.Core.Domain.Entities.RadioStation>, global::OBMENIA.Core.Domain.Entities.RadioStation>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListRadioStationSerializeHandler(Utf8JsonWriter writer, List<global::OBMENIA.Core.Domain.Entities.RadioStation> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                RadioStationSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }
        public JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.ScheduledTask>> ListScheduledTask
        {
            get => _ListScheduledTask ?? (_ListScheduledTask = (JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.ScheduledTask>>)Options.GetTypeInfo(typeof(List<global::OBMENIA.Core.Domain.Entities.ScheduledTask>)));
        }

        private JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.ScheduledTask>> Create_ListScheduledTask(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<global::OBMENIA.Core.Domain.Entities.ScheduledTask>>(options, out JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.ScheduledTask>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<global::OBMENIA.Core.Domain.Entities.ScheduledTask>> objectInfo = new()
                {
                    ObjectCreator = static () => new List<global::OBMENIA.Core.Domain.Entities.ScheduledTask>(),
                    SerializeHandler = ListScheduledTaskSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<global::OBMENIA.Core.Domain.Entities.ScheduledTask>, global::OBMENIA.Core.Domain.Entities.ScheduledTask>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListScheduledTaskSerializeHandler(Utf8JsonWriter writer, List<global::OBMENIA.Core.Domain.Entities.ScheduledTask> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                ScheduledTaskSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }
        public JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.TaskExecutionLog>> ListTaskExecutionLog
        {
            get => _ListTaskExecutionLog ?? (_ListTaskExecutionLog = (JsonTypeInfo<List<global::OBMENIA.Core.Domain.Entities.TaskExecutionLog>>)Options.GetTypeInfo(typeof(List<global::OBMENIA.Core.Domain.Entities.TaskExecutionLog>)));
        }
    }
}
#pragma warning restore CS8625, CS8602, CS8601, CS0219, CS0162
