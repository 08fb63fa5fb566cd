#pragma warning disable CS8669 // Disable warnings for nullable reference types in generated code.
#nullable enable annotations

namespace OBMENIA.Core.Serialization
{
    /// <summary>
    /// JSON source-generation context for the OBMENIA domain.
    /// </summary>
    public partial class ObmeniaJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void ScheduledTaskSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::OBMENIA.Core.Domain.Entities.ScheduledTask? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            {
                string? __value_Name = value.Name;
                if (__value_Name != null)
                {
                    writer.WriteString(PropName_name, __value_Name);
                }
            }

            {
                string? __value_Description = value.Description;
                if (__value_Description != null)
                {
                    writer.WriteString(PropName_description, __value_Description);
                }
            }

            writer.WriteBoolean(PropName_isEnabled, value.IsEnabled);
            writer.WritePropertyName(PropName_triggerType);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.TriggerType, this.TriggerType);
            {
                string? __value_TriggerConfig = value.TriggerConfig;
                if (__value_TriggerConfig != null)
                {
                    writer.WriteString(PropName_triggerConfig, __value_TriggerConfig);
                }
            }

            writer.WritePropertyName(PropName_actionType);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ActionType, this.ActionType);
            {
                string? __value_ActionParameters = value.ActionParameters;
                if (__value_ActionParameters != null)
                {
                    writer.WriteString(PropName_actionParameters, __value_ActionParameters);
                }
            }

            if (value.TargetId is global::System.Guid __value_TargetId)
            {
                writer.WritePropertyName(PropName_targetId);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_TargetId, this.NullableGuid);
            }

            writer.WriteString(PropName_startTime, value.StartTime);
            if (value.EndTime is global::System.DateTimeOffset __value_EndTime)
            {
                writer.WritePropertyName(PropName_endTime);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_EndTime, this.NullableDateTimeOffset);
            }

            if (value.RepeatCount is int __value_RepeatCount)
            {
                writer.WritePropertyName(PropName_repeatCount);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_RepeatCount, this.NullableInt32);
            }

            writer.WriteNumber(PropName_executionCount, value.ExecutionCount);
            {
                string? __value_TimeZoneId = value.TimeZoneId;
                if (__value_TimeZoneId != null)
                {
                    writer.WriteString(PropName_timeZoneId, __value_TimeZoneId);
                }
            }

            writer.WriteNumber(PropName_weekdayMask, value.WeekdayMask);
            writer.WriteNumber(PropName_intervalSeconds, value.IntervalSeconds);
            if (value.NextRunTime is global::System.DateTimeOffset __value_NextRunTime)
            {
                writer.WritePropertyName(PropName_nextRunTime);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_NextRunTime, this.NullableDateTimeOffset);
            }

            if (value.LastRunTime is global::System.DateTimeOffset __value_LastRunTime)
            {
                writer.WritePropertyName(PropName_lastRunTime);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_LastRunTime, this.NullableDateTimeOffset);
            }

            {
                string? __value_LastRunStatus = value.LastRunStatus;
                if (__value_LastRunStatus != null)
                {
                    writer.WriteString(PropName_lastRunStatus, __value_LastRunStatus);
                }
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ScheduledTaskCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.TaskExecutionLog> TaskExecutionLog
        {
            get => _TaskExecutionLog ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.TaskExecutionLog>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Entities.TaskExecutionLog));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.TaskExecutionLog> Create_TaskExecutionLog(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Entities.TaskExecutionLog>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.TaskExecutionLog> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Core.Domain.Entities.TaskExecutionLog> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::OBMENIA.Core.Domain.Entities.TaskExecutionLog()
                    {
                        Id = ((global::System.Guid)args[0]),
                        TaskId = ((global::System.Guid)args[1]),
                        TaskName = ((string)args[2]),
                        ActionType = ((string)args[3]),
                        ExecutedAt = ((global::System.DateTimeOffset)args[4]),
                        Success = ((bool)args[5]),
                        ErrorMessage = ((string?)args[6]),
                        ExecutionNumber = ((int)args[7]),
                    },
                    PropertyMetadataInitializer = _ => TaskExecutionLogPropInit(options),
                    ConstructorParameterMetadataInitializer = TaskExecutionLogCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.Entities.TaskExecutionLog).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = TaskExecutionLogSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::OBMENIA.Core.Domain.Entities.TaskExecutionLog>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS8669
