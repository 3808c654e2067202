namespace SeltaRel.Core.Serialization
{
    using global::SeltaRel.Core.Models;
    using global::SeltaRel.Core.Services;
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Linq;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public sealed partial class SeltaRelJsonContext : JsonSerializerContext
    {
        [UnconditionalSuppressMessage("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The source generated code does not use runtime code generation.")]
        private static JsonParameterInfoValues[] ProfilePreferencesSnapshotCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Theme",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "LanguageCode",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "SubtitleSize",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "SubtitleLanguageCode",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "PlayerStartQuality",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "AutoplayNext",
                ParameterType = typeof(bool),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "DataSaver",
                ParameterType = typeof(bool),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "SubtitleColor",
                ParameterType = typeof(string),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = "#FFFFFF",
                IsNullable = false,
            },
            new()
            {
                Name = "SubtitleBackground",
                ParameterType = typeof(string),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = "semi",
                IsNullable = false,
            },
            new()
            {
                Name = "SubtitleOutline",
                ParameterType = typeof(bool),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = (bool)(true),
                IsNullable = false,
            },
            new()
            {
                Name = "SubtitlePosition",
                ParameterType = typeof(string),
                Position = 10,
                HasDefaultValue = true,
                DefaultValue = "bottom",
                IsNullable = false,
            },
            new()
            {
                Name = "LiveStartCategory",
                ParameterType = typeof(string),
                Position = 11,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::SeltaRel.Core.Services.SyncAccountDto> SyncAccountDto => _SyncAccountDto ??= (JsonTypeInfo<global::SeltaRel.Core.Services.SyncAccountDto>)Options.GetTypeInfo(typeof(global::SeltaRel.Core.Services.SyncAccountDto));

        [UnconditionalSuppressMessage("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The source generated code does not use runtime code generation.")]
        private JsonTypeInfo<global::SeltaRel.Core.Services.SyncAccountDto> Create_SyncAccountDto(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SeltaRel.Core.Services.SyncAccountDto>(options, out JsonTypeInfo<global::SeltaRel.Core.Services.SyncAccountDto> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::SeltaRel.Core.Services.SyncAccountDto> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SeltaRel.Core.Services.SyncAccountDto((global::System.Guid)args[0], (string)args[1], (string)args[2], (global::System.Nullable<global::System.DateTimeOffset>)args[3], (int)args[4], (global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Services.SyncProfileDto>)args[5], (string?)args[6], (string?)args[7], (bool)args[8]),
                    PropertyMetadataInitializer = _ => SyncAccountDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = SyncAccountDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Services.SyncAccountDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, default, [typeof(global::System.Guid), typeof(string), typeof(string), typeof(global::System.Nullable<global::System.DateTimeOffset>), typeof(int), typeof(global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Services.SyncProfileDto>), typeof(string), typeof(string), typeof(bool)], null),
                    SerializeHandler = (writer, value) => SyncAccountDtoSerializeHandler(writer, value),
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SeltaRel.Core.Services.SyncAccountDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [UnconditionalSuppressMessage("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The source generated code does not use runtime code generation.")]
        private static JsonPropertyInfo[] SyncAccountDtoPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[9];

            JsonPropertyInfoValues<global::System.Guid> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Services.SyncAccountDto),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Services.SyncAccountDto)obj).AccountId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AccountId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Services.SyncAccountDto).GetProperty("AccountId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
            JsonPropertyInfoValues<string?> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Services.SyncAccountDto),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Services.SyncAccountDto)obj).Username,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Username",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Services.SyncAccountDto).GetProperty("Username", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            JsonPropertyInfoValues<string?> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Services.SyncAccountDto),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Services.SyncAccountDto)obj).DisplayName,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DisplayName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Services.SyncAccountDto).GetProperty("DisplayName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Services.SyncAccountDto),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Services.SyncAccountDto)obj).ExpiresAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExpiresAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Services.SyncAccountDto).GetProperty("ExpiresAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::System.DateTimeOffset>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.DateTimeOffset>>(options, info3);
            JsonPropertyInfoValues<int> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Services.SyncAccountDto),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Services.SyncAccountDto)obj).MaxConnections,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxConnections",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Services.SyncAccountDto).GetProperty("MaxConnections", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<int>(options, info4);
            JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Services.SyncProfileDto>> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Services.SyncAccountDto),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Services.SyncAccountDto)obj).Profiles,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Profiles",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Services.SyncAccountDto).GetProperty("Profiles", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Services.SyncProfileDto>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Services.SyncProfileDto>>(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;
            JsonPropertyInfoValues<string?> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Services.SyncAccountDto),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Services.SyncAccountDto)obj).AccessToken,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AccessToken",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Services.SyncAccountDto).GetProperty("AccessToken", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
            JsonPropertyInfoValues<string?> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Services.SyncAccountDto),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Services.SyncAccountDto)obj).RefreshToken,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RefreshToken",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Services.SyncAccountDto).GetProperty("RefreshToken", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<string>(options, info7);
            JsonPropertyInfoValues<bool> info8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Services.SyncAccountDto),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Services.SyncAccountDto)obj).HasParentalPin,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasParentalPin",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Services.SyncAccountDto).GetProperty("HasParentalPin", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info8);
            return properties;
        }

        [UnconditionalSuppressMessage("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The source generated code does not use runtime code generation.")]
        private void SyncAccountDtoSerializeHandler(Utf8JsonWriter writer, global::SeltaRel.Core.Services.SyncAccountDto? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_accountId, value.AccountId);
            string? valueUsername = value.Username;
            if (valueUsername != null)
            {
                writer.WriteString(PropName_username, valueUsername);
            }

            string? valueDisplayName = value.DisplayName;
            if (valueDisplayName != null)
            {
                writer.WriteString(PropName_displayName, valueDisplayName);
            }

            if (value.ExpiresAt is { } valueExpiresAt)
            {
                writer.WritePropertyName(PropName_expiresAt);
                JsonSerializer.Serialize(writer, valueExpiresAt, NullableDateTimeOffset);
            }

            writer.WriteNumber(PropName_maxConnections, value.MaxConnections);
            global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Services.SyncProfileDto>? valueProfiles = value.Profiles;
            if (valueProfiles != null)
            {
                writer.WritePropertyName(PropName_profiles);
                IReadOnlyListSyncProfileDtoSerializeHandler(writer, valueProfiles);
            }

            string? valueAccessToken = value.AccessToken;
            if (valueAccessToken != null)
            {
                writer.WriteString(PropName_accessToken, valueAccessToken);
            }

            string? valueRefreshToken = value.RefreshToken;
            if (valueRefreshToken != null)
            {
                writer.WriteString(PropName_refreshToken, valueRefreshToken);
            }

            writer.WriteBoolean(PropName_hasParentalPin, value.HasParentalPin);
            writer.WriteEndObject();
        }

        [UnconditionalSuppressMessage("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The source generated code does not use runtime code generation.")]
        private static JsonParameterInfoValues[] SyncAccountDtoCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "AccountId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Username",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "DisplayName",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "ExpiresAt",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "MaxConnections",
                ParameterType = typeof(int),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Profiles",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Services.SyncProfileDto>),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "AccessToken",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "RefreshToken",
                ParameterType = typeof(string),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "HasParentalPin",
                ParameterType = typeof(bool),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = (bool)(false),
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::SeltaRel.Core.Services.SyncProfileDto> SyncProfileDto => _SyncProfileDto ??= (JsonTypeInfo<global::SeltaRel.Core.Services.SyncProfileDto>)Options.GetTypeInfo(typeof(global::SeltaRel.Core.Services.SyncProfileDto));
    }
}
