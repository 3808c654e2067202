#pragma warning disable CS0618 // Type or member is obsolete
namespace SeltaRel.Core.Serialization
{
    public sealed partial class SeltaRelJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the metadata for all eight SkipTimes properties against the given options and
        /// returns them in declaration order: indexes 0 to 4 are the nullable doubles and 5 to 7
        /// are the booleans, the same order the serialize handler writes them.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SkipTimesPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length must equal the number of infos filled below; adding a property means
            // growing this array and adding an index, or CreatePropertyInfo results past the end
            // would throw.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[8];

            // JsonPropertyName is left null, so the name written in JSON comes from PropertyName
            // after the options' naming policy, if any, is applied; the handler's PropName_ fields
            // must stay consistent with that.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.SkipTimes),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.SkipTimes)obj).IntroStart,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IntroStart",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.SkipTimes).GetProperty("IntroStart", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Type.EmptyTypes, null),
            };

            // Binds the description to these options, so the resulting property info uses their
            // converters and policies.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.SkipTimes),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.SkipTimes)obj).IntroEnd,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IntroEnd",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.SkipTimes).GetProperty("IntroEnd", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Type.EmptyTypes, null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.SkipTimes),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.SkipTimes)obj).CreditsStart,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CreditsStart",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.SkipTimes).GetProperty("CreditsStart", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Type.EmptyTypes, null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.SkipTimes),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.SkipTimes)obj).RecapStart,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RecapStart",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.SkipTimes).GetProperty("RecapStart", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Type.EmptyTypes, null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.SkipTimes),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.SkipTimes)obj).RecapEnd,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RecapEnd",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.SkipTimes).GetProperty("RecapEnd", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Type.EmptyTypes, null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // The three flags use bool rather than double?, so they have no null state and the
            // handler writes them unconditionally.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.SkipTimes),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.SkipTimes)obj).HasIntro,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasIntro",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.SkipTimes).GetProperty("HasIntro", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Type.EmptyTypes, null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.SkipTimes),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.SkipTimes)obj).HasRecap,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasRecap",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.SkipTimes).GetProperty("HasRecap", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Type.EmptyTypes, null),
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SeltaRel.Core.Models.SkipTimes),
                Converter = null,
                Getter = static obj => ((global::SeltaRel.Core.Models.SkipTimes)obj).HasCredits,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasCredits",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.SkipTimes).GetProperty("HasCredits", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Type.EmptyTypes, null),
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            // The caller receives the array uncached; each call allocates fresh property infos.
            return properties;
        }

        /// <summary>
        /// Writes a SkipTimes without consulting the per-property metadata above: a null instance
        /// becomes a JSON null, each nullable double is emitted only when it has a value, and the
        /// three booleans are always emitted. For example, IntroStart 12.5 with the other doubles
        /// null and all flags false yields an object with four members: one number followed by
        /// three false values.
        /// </summary>
        private void SkipTimesSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SeltaRel.Core.Models.SkipTimes? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Reading the property once into a local avoids calling the getter twice for the check
            // and the write.
            global::System.Nullable<double> __value_IntroStart = value.IntroStart;
            // A null double skips both the name and the value, so the key is absent from the
            // output rather than written as null; readers must treat a missing key as null, which
            // the constructor defaults allow.
            if (__value_IntroStart != null)
            {
                writer.WritePropertyName(PropName_introStart);
                // Delegates the number itself to the NullableDouble type info, so any number
                // handling configured there applies here too.
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_IntroStart, NullableDouble);
            }

            global::System.Nullable<double> __value_IntroEnd = value.IntroEnd;
            if (__value_IntroEnd != null)
            {
                writer.WritePropertyName(PropName_introEnd);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_IntroEnd, NullableDouble);
            }

            global::System.Nullable<double> __value_CreditsStart = value.CreditsStart;
            if (__value_CreditsStart != null)
            {
                writer.WritePropertyName(PropName_creditsStart);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_CreditsStart, NullableDouble);
            }

            global::System.Nullable<double> __value_RecapStart = value.RecapStart;
            if (__value_RecapStart != null)
            {
                writer.WritePropertyName(PropName_recapStart);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_RecapStart, NullableDouble);
            }

            global::System.Nullable<double> __value_RecapEnd = value.RecapEnd;
            if (__value_RecapEnd != null)
            {
                writer.WritePropertyName(PropName_recapEnd);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_RecapEnd, NullableDouble);
            }

            bool __value_HasIntro = value.HasIntro;
            // WriteBoolean writes the property name and value in one call, unlike the doubles
            // above, which need WritePropertyName first.
            writer.WriteBoolean(PropName_hasIntro, __value_HasIntro);

            bool __value_HasRecap = value.HasRecap;
            writer.WriteBoolean(PropName_hasRecap, __value_HasRecap);

            bool __value_HasCredits = value.HasCredits;
            writer.WriteBoolean(PropName_hasCredits, __value_HasCredits);

            // Closes the object opened at WriteStartObject; the handler writes all properties
            // between these two calls.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the five SkipTimes constructor parameters that carry the init-only doubles,
        /// with positions 0 to 4 matching the constructor's order. Each has a default of null, so
        /// JSON missing any of these keys, which the serialize handler produces whenever a value is
        /// null, still constructs the object with that value null. System.Text.Json pairs these
        /// parameters with the properties by name, which is why each Name matches a PropertyName
        /// above; the booleans are not listed.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SkipTimesCtorParamInit()
            => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "IntroStart",
                    ParameterType = typeof(global::System.Nullable<double>),
                    Position = 0,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "IntroEnd",
                    ParameterType = typeof(global::System.Nullable<double>),
                    Position = 1,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "CreditsStart",
                    ParameterType = typeof(global::System.Nullable<double>),
                    Position = 2,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "RecapStart",
                    ParameterType = typeof(global::System.Nullable<double>),
                    Position = 3,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "RecapEnd",
                    ParameterType = typeof(global::System.Nullable<double>),
                    Position = 4,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
            };

        /// <summary>
        /// Lazily fills the _WatchProgress field on first access and returns the cached instance
        /// afterwards; GetTypeInfo returns the non-generic JsonTypeInfo, hence the cast to the
        /// generic form.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.WatchProgress> WatchProgress
        {
            get => _WatchProgress ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.WatchProgress>)Options.GetTypeInfo(typeof(global::SeltaRel.Core.Models.WatchProgress));
        }

        /// <summary>
        /// Builds WatchProgress type info for the given options. If the options carry a runtime
        /// converter for WatchProgress, TryGetTypeInfoForRuntimeCustomConverter supplies that info
        /// and the object metadata below is skipped entirely; otherwise an object description is
        /// assembled and turned into type info. In both cases the result is stamped with this
        /// context as its originating resolver before being returned.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.WatchProgress> Create_WatchProgress(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SeltaRel.Core.Models.WatchProgress>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SeltaRel.Core.Models.WatchProgress> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SeltaRel.Core.Models.WatchProgress>
                {
                    // With no parameterized-constructor creator and no constructor-parameter
                    // metadata, reading JSON creates the object with new() and then fills its
                    // members through the property metadata.
                    ObjectCreator = static () => new global::SeltaRel.Core.Models.WatchProgress(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => WatchProgressPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SeltaRel.Core.Models.WatchProgress).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = WatchProgressSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SeltaRel.Core.Models.WatchProgress>(options, objectInfo);
                // Null leaves number handling to whatever the options specify rather than forcing
                // a per-type setting.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set outside the if so that type info from a runtime converter is also attributed to
            // this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0618
