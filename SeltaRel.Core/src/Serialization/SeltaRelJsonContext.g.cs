#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8714 // Nullability of type argument doesn't match 'notnull' constraint
#pragma warning disable IDE0078 // Apply pattern
#pragma warning disable IDE0083 // Pattern matching 'is object' to check 'x is not null'
#pragma warning disable IDE0160 // Convert to block scoped namespace
#pragma warning disable IDE1006 // Naming Styles
namespace SeltaRel.Core.Serialization
{
    using global::System;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Source-generated JSON serializer context for SeltaRel.Core.
    /// </summary>
    [JsonSourceGenerationOptions(WriteIndented = false, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(global::SeltaRel.Core.Models.HomeFeed))]
    [JsonSerializable(typeof(global::SeltaRel.Core.Models.WatchProgress))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::SeltaRel.Core.Models.WatchProgress>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::SeltaRel.Core.Models.MediaItem>))]
    [JsonSerializable(typeof(global::SeltaRel.Core.Models.FavoriteSyncSnapshot))]
    [JsonSerializable(typeof(global::SeltaRel.Core.Models.FavoriteSyncState))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::SeltaRel.Core.Models.FavoriteSyncItem>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::System.String>))]
    [JsonSerializable(typeof(global::SeltaRel.Core.Services.ChannelVisibilitySnapshot))]
    [JsonSerializable(typeof(global::SeltaRel.Core.Services.ChannelNumberingSnapshot))]
    [JsonSerializable(typeof(global::SeltaRel.Core.Services.ProfilePreferencesSnapshot))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::SeltaRel.Core.Services.EventReminder>))]
    [JsonSerializable(typeof(global::SeltaRel.Core.Services.SyncAccountDto))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    public sealed partial class SeltaRelJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>? _Double;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?>? _NullableDouble;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.CatalogSection>? _CatalogSection;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.ContentKind>? _ContentKind;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.FavoriteSyncItem>? _FavoriteSyncItem;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.FavoriteSyncSnapshot>? _FavoriteSyncSnapshot;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.FavoriteSyncState>? _FavoriteSyncState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.HomeFeed>? _HomeFeed;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.MediaItem>? _MediaItem;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.MediaTrack>? _MediaTrack;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.SkipTimes>? _SkipTimes;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.WatchProgress>? _WatchProgress;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Services.ChannelNumberingSnapshot>? _ChannelNumberingSnapshot;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Services.ChannelVisibilitySnapshot>? _ChannelVisibilitySnapshot;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Services.EventReminder>? _EventReminder;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Services.ProfilePreferencesSnapshot>? _ProfilePreferencesSnapshot;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Services.SyncAccountDto>? _SyncAccountDto;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Services.SyncProfileDto>? _SyncProfileDto;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.DateTimeOffset>>? _DictionaryStringDateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.String>>? _DictionaryStringString;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Models.CatalogSection>>? _IReadOnlyListCatalogSection;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Models.MediaItem>>? _IReadOnlyListMediaItem;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Models.MediaTrack>>? _IReadOnlyListMediaTrack;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Services.SyncProfileDto>>? _IReadOnlyListSyncProfileDto;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SeltaRel.Core.Models.FavoriteSyncItem>>? _ListFavoriteSyncItem;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SeltaRel.Core.Models.MediaItem>>? _ListMediaItem;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SeltaRel.Core.Models.WatchProgress>>? _ListWatchProgress;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SeltaRel.Core.Services.EventReminder>>? _ListEventReminder;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::System.String>>? _ListString;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>? _DateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?>? _NullableDateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid>? _Guid;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid?>? _NullableGuid;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>? _NullableInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.String>? _String;

        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags =
            global::System.Reflection.BindingFlags.Instance |
            global::System.Reflection.BindingFlags.Public |
            global::System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// Gets the JsonTypeInfo for <xref href="global::System.Boolean"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
        {
            get => _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the JsonTypeInfo for <xref href="global::System.Double"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Double
        {
            get => _Double ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Create_Double(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DoubleConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the JsonTypeInfo for <xref href="global::System.Nullable{System.Double}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> NullableDouble
        {
            get => _NullableDouble ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?>)Options.GetTypeInfo(typeof(double?));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> Create_NullableDouble(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter? numberConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<double>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double?>(options, numberConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the JsonTypeInfo for <xref href="global::SeltaRel.Core.Models.CatalogSection"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.CatalogSection> CatalogSection
        {
            get => _CatalogSection ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.CatalogSection>)Options.GetTypeInfo(typeof(global::SeltaRel.Core.Models.CatalogSection));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.CatalogSection> Create_CatalogSection(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SeltaRel.Core.Models.CatalogSection>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.CatalogSection> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SeltaRel.Core.Models.CatalogSection>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SeltaRel.Core.Models.CatalogSection((global::System.String)args[0], (global::System.String)args[1], (global::SeltaRel.Core.Models.ContentKind)args[2], (global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Models.MediaItem>)args[3]),
                    PropertyMetadataInitializer = _ => CatalogSectionPropInit(options),
                    ConstructorParameterMetadataInitializer = CatalogSectionCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.CatalogSection).GetConstructor(InstanceMemberBindingFlags, null, new global::System.Type[] { typeof(global::System.String), typeof(global::System.String), typeof(global::SeltaRel.Core.Models.ContentKind), typeof(global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Models.MediaItem>) }, null),
                    SerializeHandler = CatalogSectionSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SeltaRel.Core.Models.CatalogSection>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CatalogSectionPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.CatalogSection),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.CatalogSection)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.CatalogSection).GetProperty("Id", InstanceMemberBindingFlags, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.CatalogSection),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.CatalogSection)obj).Title,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Title",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.CatalogSection).GetProperty("Title", InstanceMemberBindingFlags, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SeltaRel.Core.Models.ContentKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.CatalogSection),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.CatalogSection)obj).Kind,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.CatalogSection).GetProperty("Kind", InstanceMemberBindingFlags, null, typeof(global::SeltaRel.Core.Models.ContentKind), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SeltaRel.Core.Models.ContentKind>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Models.MediaItem>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.CatalogSection),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.CatalogSection)obj).Items,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Items",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.CatalogSection).GetProperty("Items", InstanceMemberBindingFlags, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Models.MediaItem>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Models.MediaItem>>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            return properties;
        }

        private void CatalogSectionSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SeltaRel.Core.Models.CatalogSection? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __value_Id = value.Id;
            if (__value_Id != null)
            {
                writer.WriteString(PropName_id, __value_Id);
            }

            var __value_Title = value.Title;
            if (__value_Title != null)
            {
                writer.WriteString(PropName_title, __value_Title);
            }

            writer.WritePropertyName(PropName_kind);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, ContentKind);
            global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Models.MediaItem> __value_Items = value.Items;
            if (__value_Items != null)
            {
                writer.WritePropertyName(PropName_items);
                IReadOnlyListMediaItemSerializeHandler(writer, __value_Items);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CatalogSectionCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.String),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Title",
                ParameterType = typeof(global::System.String),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Kind",
                ParameterType = typeof(global::SeltaRel.Core.Models.ContentKind),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Items",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Models.MediaItem>),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };
        /// <summary>
        /// Gets the JsonTypeInfo for <xref href="global::SeltaRel.Core.Models.ContentKind"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.ContentKind> ContentKind
        {
            get => _ContentKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.ContentKind>)Options.GetTypeInfo(typeof(global::SeltaRel.Core.Models.ContentKind));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.ContentKind> Create_ContentKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SeltaRel.Core.Models.ContentKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.ContentKind> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SeltaRel.Core.Models.ContentKind>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::SeltaRel.Core.Models.ContentKind>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the JsonTypeInfo for <xref href="global::SeltaRel.Core.Models.FavoriteSyncItem"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.FavoriteSyncItem> FavoriteSyncItem
        {
            get => _FavoriteSyncItem ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.FavoriteSyncItem>)Options.GetTypeInfo(typeof(global::SeltaRel.Core.Models.FavoriteSyncItem));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.FavoriteSyncItem> Create_FavoriteSyncItem(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SeltaRel.Core.Models.FavoriteSyncItem>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.FavoriteSyncItem> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SeltaRel.Core.Models.FavoriteSyncItem>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SeltaRel.Core.Models.FavoriteSyncItem((global::SeltaRel.Core.Models.MediaItem)args[0], (global::System.DateTimeOffset)args[1]),
                    PropertyMetadataInitializer = _ => FavoriteSyncItemPropInit(options),
                    ConstructorParameterMetadataInitializer = FavoriteSyncItemCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.FavoriteSyncItem).GetConstructor(InstanceMemberBindingFlags, null, new global::System.Type[] { typeof(global::SeltaRel.Core.Models.MediaItem), typeof(global::System.DateTimeOffset) }, null),
                    SerializeHandler = FavoriteSyncItemSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SeltaRel.Core.Models.FavoriteSyncItem>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
