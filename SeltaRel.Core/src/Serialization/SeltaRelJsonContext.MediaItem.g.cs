namespace SeltaRel.Core.Serialization
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = false, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SeltaRel.Core.Models.HomeFeed))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SeltaRel.Core.Models.WatchProgress))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::SeltaRel.Core.Models.WatchProgress>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::SeltaRel.Core.Models.MediaItem>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SeltaRel.Core.Models.FavoriteSyncSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SeltaRel.Core.Models.FavoriteSyncState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::SeltaRel.Core.Models.FavoriteSyncItem>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<string>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SeltaRel.Core.Services.ChannelVisibilitySnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SeltaRel.Core.Services.ChannelNumberingSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SeltaRel.Core.Services.ProfilePreferencesSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::SeltaRel.Core.Services.EventReminder>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SeltaRel.Core.Services.SyncAccountDto))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    public sealed partial class SeltaRelJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void MediaItemSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SeltaRel.Core.Models.MediaItem? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? __value_Id = value.Id;
            if (__value_Id is not null)
            {
                writer.WriteString(PropName_id, __value_Id);
            }

            string? __value_Title = value.Title;
            if (__value_Title is not null)
            {
                writer.WriteString(PropName_title, __value_Title);
            }

            writer.WritePropertyName(PropName_kind);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, ContentKind);

            string? __value_Subtitle = value.Subtitle;
            if (__value_Subtitle is not null)
            {
                writer.WriteString(PropName_subtitle, __value_Subtitle);
            }

            string? __value_Description = value.Description;
            if (__value_Description is not null)
            {
                writer.WriteString(PropName_description, __value_Description);
            }

            string? __value_PosterUrl = value.PosterUrl;
            if (__value_PosterUrl is not null)
            {
                writer.WriteString(PropName_posterUrl, __value_PosterUrl);
            }

            string? __value_BackdropUrl = value.BackdropUrl;
            if (__value_BackdropUrl is not null)
            {
                writer.WriteString(PropName_backdropUrl, __value_BackdropUrl);
            }

            string? __value_StreamUrl = value.StreamUrl;
            if (__value_StreamUrl is not null)
            {
                writer.WriteString(PropName_streamUrl, __value_StreamUrl);
            }

            string? __value_CategoryId = value.CategoryId;
            if (__value_CategoryId is not null)
            {
                writer.WriteString(PropName_categoryId, __value_CategoryId);
            }

            string? __value_CategoryName = value.CategoryName;
            if (__value_CategoryName is not null)
            {
                writer.WriteString(PropName_categoryName, __value_CategoryName);
            }

            string? __value_SeriesId = value.SeriesId;
            if (__value_SeriesId is not null)
            {
                writer.WriteString(PropName_seriesId, __value_SeriesId);
            }

            string? __value_SeriesTitle = value.SeriesTitle;
            if (__value_SeriesTitle is not null)
            {
                writer.WriteString(PropName_seriesTitle, __value_SeriesTitle);
            }

            int? __value_SeasonNumber = value.SeasonNumber;
            if (__value_SeasonNumber.HasValue)
            {
                writer.WritePropertyName(PropName_seasonNumber);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_SeasonNumber, NullableInt32);
            }

            int? __value_EpisodeNumber = value.EpisodeNumber;
            if (__value_EpisodeNumber.HasValue)
            {
                writer.WritePropertyName(PropName_episodeNumber);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_EpisodeNumber, NullableInt32);
            }

            int? __value_Year = value.Year;
            if (__value_Year.HasValue)
            {
                writer.WritePropertyName(PropName_year);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_Year, NullableInt32);
            }

            string? __value_Rating = value.Rating;
            if (__value_Rating is not null)
            {
                writer.WriteString(PropName_rating, __value_Rating);
            }

            string? __value_Duration = value.Duration;
            if (__value_Duration is not null)
            {
                writer.WriteString(PropName_duration, __value_Duration);
            }

            string? __value_ChannelNumber = value.ChannelNumber;
            if (__value_ChannelNumber is not null)
            {
                writer.WriteString(PropName_channelNumber, __value_ChannelNumber);
            }

            string? __value_Badge = value.Badge;
            if (__value_Badge is not null)
            {
                writer.WriteString(PropName_badge, __value_Badge);
            }

            writer.WriteBoolean(PropName_isFavorite, value.IsFavorite);
            global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Models.MediaTrack>? __value_AudioTracks = value.AudioTracks;
            if (__value_AudioTracks is not null)
            {
                writer.WritePropertyName(PropName_audioTracks);
                IReadOnlyListMediaTrackSerializeHandler(writer, __value_AudioTracks);
            }

            global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Models.MediaTrack>? __value_SubtitleTracks = value.SubtitleTracks;
            if (__value_SubtitleTracks is not null)
            {
                writer.WritePropertyName(PropName_subtitleTracks);
                IReadOnlyListMediaTrackSerializeHandler(writer, __value_SubtitleTracks);
            }

            global::SeltaRel.Core.Models.SkipTimes? __value_SkipTimes = value.SkipTimes;
            if (__value_SkipTimes is not null)
            {
                writer.WritePropertyName(PropName_skipTimes);
                SkipTimesSerializeHandler(writer, __value_SkipTimes);
            }

            global::System.Collections.Generic.Dictionary<string, string>? __value_Extra = value.Extra;
            if (__value_Extra is not null)
            {
                writer.WritePropertyName(PropName_extra);
                DictionaryStringStringSerializeHandler(writer, __value_Extra);
            }

            string? __value_RatingLabel = value.RatingLabel;
            if (__value_RatingLabel is not null)
            {
                writer.WriteString(PropName_ratingLabel, __value_RatingLabel);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] MediaItemCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Title",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Kind",
                ParameterType = typeof(global::SeltaRel.Core.Models.ContentKind),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Subtitle",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Description",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "PosterUrl",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "BackdropUrl",
                ParameterType = typeof(string),
                Position = 6,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "StreamUrl",
                ParameterType = typeof(string),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "CategoryId",
                ParameterType = typeof(string),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "CategoryName",
                ParameterType = typeof(string),
                Position = 9,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SeriesId",
                ParameterType = typeof(string),
                Position = 10,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SeriesTitle",
                ParameterType = typeof(string),
                Position = 11,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SeasonNumber",
                ParameterType = typeof(int?),
                Position = 12,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "EpisodeNumber",
                ParameterType = typeof(int?),
                Position = 13,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Year",
                ParameterType = typeof(int?),
                Position = 14,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Rating",
                ParameterType = typeof(string),
                Position = 15,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Duration",
                ParameterType = typeof(string),
                Position = 16,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ChannelNumber",
                ParameterType = typeof(string),
                Position = 17,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Badge",
                ParameterType = typeof(string),
                Position = 18,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "IsFavorite",
                ParameterType = typeof(bool),
                Position = 19,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "AudioTracks",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Models.MediaTrack>),
                Position = 20,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SubtitleTracks",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::SeltaRel.Core.Models.MediaTrack>),
                Position = 21,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SkipTimes",
                ParameterType = typeof(global::SeltaRel.Core.Models.SkipTimes),
                Position = 22,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Extra",
                ParameterType = typeof(global::System.Collections.Generic.Dictionary<string, string>),
                Position = 23,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.MediaTrack> MediaTrack
        {
            get => _MediaTrack ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.MediaTrack>)Options.GetTypeInfo(typeof(global::SeltaRel.Core.Models.MediaTrack));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.MediaTrack> Create_MediaTrack(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SeltaRel.Core.Models.MediaTrack>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.MediaTrack> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SeltaRel.Core.Models.MediaTrack>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SeltaRel.Core.Models.MediaTrack((int)args[0], (string)args[1]!, (string)args[2]!, (string)args[3]!, (string)args[4]!, (bool)args[5]!),
                    PropertyMetadataInitializer = _ => MediaTrackPropInit(options),
                    ConstructorParameterMetadataInitializer = MediaTrackCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.MediaTrack).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(int), typeof(string), typeof(string), typeof(string), typeof(string), typeof(bool) }, modifiers: null),
                    SerializeHandler = MediaTrackSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SeltaRel.Core.Models.MediaTrack>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;

            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] MediaTrackPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.MediaTrack),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.MediaTrack)obj).Index,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Index",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.MediaTrack).GetProperty("Index", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.MediaTrack),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.MediaTrack)obj).Label,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Label",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.MediaTrack).GetProperty("Label", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.MediaTrack),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.MediaTrack)obj).Language,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Language",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.MediaTrack).GetProperty("Language", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.MediaTrack),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.MediaTrack)obj).Url,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Url",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.MediaTrack).GetProperty("Url", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.MediaTrack),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.MediaTrack)obj).Codec,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Codec",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.MediaTrack).GetProperty("Codec", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.MediaTrack),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.MediaTrack)obj).IsDefault,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsDefault",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.MediaTrack).GetProperty("IsDefault", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        private void MediaTrackSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SeltaRel.Core.Models.MediaTrack? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_index, value.Index);
            string? __value_Label = value.Label;
            if (__value_Label is not null)
            {
                writer.WriteString(PropName_label, __value_Label);
            }

            string? __value_Language = value.Language;
            if (__value_Language is not null)
            {
                writer.WriteString(PropName_language, __value_Language);
            }

            string? __value_Url = value.Url;
            if (__value_Url is not null)
            {
                writer.WriteString(PropName_url, __value_Url);
            }

            string? __value_Codec = value.Codec;
            if (__value_Codec is not null)
            {
                writer.WriteString(PropName_codec, __value_Codec);
            }

            writer.WriteBoolean(PropName_isDefault, value.IsDefault);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] MediaTrackCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Index",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Label",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Language",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Url",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Codec",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "IsDefault",
                ParameterType = typeof(bool),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.SkipTimes> SkipTimes
        {
            get => _SkipTimes ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.SkipTimes>)Options.GetTypeInfo(typeof(global::SeltaRel.Core.Models.SkipTimes));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.SkipTimes> Create_SkipTimes(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SeltaRel.Core.Models.SkipTimes>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.SkipTimes> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SeltaRel.Core.Models.SkipTimes>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SeltaRel.Core.Models.SkipTimes((double?)args[0], (double?)args[1], (double?)args[2], (double?)args[3], (double?)args[4]),
                    PropertyMetadataInitializer = _ => SkipTimesPropInit(options),
                    ConstructorParameterMetadataInitializer = SkipTimesCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.SkipTimes).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(double?), typeof(double?), typeof(double?), typeof(double?), typeof(double?) }, modifiers: null),
                    SerializeHandler = SkipTimesSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SeltaRel.Core.Models.SkipTimes>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;

            return jsonTypeInfo;
        }
    }
}
