/*
 * Maps entity objects to and from single-row MerBuf documents, using reflection and a cached plan
 * per entity type and schema. RegisterSchemas must run before any plan is built that refers to
 * nested struct schemas, because BuildPlan resolves those schema names once, when the plan is
 * created. On write, each column's member is read, converted by MerBufValueConverter and packed
 * into a one-row document. Nested structs are written recursively as embedded MerBuf byte blobs.
 * On read, the columns are matched to the plan by position and converted back, then assigned
 * through setters, SetAll-style methods or chunked-array hooks. Finally any decoded chunked-array
 * system-state columns are applied.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalraRia.QuavoNia.MerBuf
{
    /// <summary>
    /// Provides serialization helpers that translate between entity instances and MerBuf documents.
    /// </summary>
    public static class MerBufEntitySerializer
    {
        /// <summary>
        /// Plans are built at most once per (entity type, schema) pair and reused by both
        /// directions. A plan captures the resolved struct schemas, so schemas registered after a
        /// plan exists do not change that plan.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type, MerBufEntitySchema), SerializerPlan> Plans
            = new ConcurrentDictionary<(Type, MerBufEntitySchema), SerializerPlan>();

        /// <summary>
        /// Lookup by declared schema name, ignoring case, so "Order" and "order" resolve to the
        /// same entry; a later registration under the same name replaces the earlier one.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MerBufEntitySchema> RegisteredSchemas
            = new ConcurrentDictionary<string, MerBufEntitySchema>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lookup by the hash of a schema's column list; unlike the name map, the first schema
        /// registered for a given hash is kept and later ones with an equal hash are ignored.
        /// </summary>
        private static readonly ConcurrentDictionary<ulong, MerBufEntitySchema> RegisteredSchemasByHash
            = new ConcurrentDictionary<ulong, MerBufEntitySchema>();

        /// <summary>
        /// Nested struct values are written with their schema section and original column order, so
        /// every embedded blob is a self-describing MerBuf document that ExtractStruct can read
        /// back with MerBuf.Read.
        /// </summary>
        private static readonly MerBufWriterOptions StructWriterOptions = new MerBufWriterOptions
        {
            IncludeSchemaSection = true,
            PreserveColumnOrder = true
        };

        /// <summary>
        /// Registers MerBuf schemas keyed by their declared schema names so nested struct columns can be materialised when needed.
        /// </summary>
        /// <param name="schemas">Dictionary of schema name to entity schema definition.</param>
        public static void RegisterSchemas(IReadOnlyDictionary<string, MerBufEntitySchema> schemas)
        {
            if (schemas == null)
            {
                throw new ArgumentNullException(nameof(schemas));
            }

            // Entries are processed independently, so a bad entry does not stop the rest from
            // registering.
            foreach (var pair in schemas)
            {
                // Blank names and null schemas are skipped silently rather than rejected.
                if (string.IsNullOrWhiteSpace(pair.Key) || pair.Value == null)
                {
                    continue;
                }

                RegisteredSchemas[pair.Key] = pair.Value;
                // The hash is computed from the columns alone, so two differently named schemas
                // with identical columns share one hash slot.
                var hash = MerBufSchemaHash.Compute(pair.Value.Columns);
                // The update delegate returns the existing value, so the first schema stored for
                // this hash wins and re-registration never replaces it.
                RegisteredSchemasByHash.AddOrUpdate(hash, pair.Value, (_, existing) => existing);
            }
        }

        /// <summary>
        /// Name-based lookup that reports absence instead of throwing; blank names are treated as
        /// not found without touching the dictionary.
        /// </summary>
        internal static bool TryGetRegisteredSchema(string schemaName, out MerBufEntitySchema schema)
        {
            if (string.IsNullOrWhiteSpace(schemaName))
            {
                schema = null;
                return false;
            }

            if (RegisteredSchemas.TryGetValue(schemaName, out var found))
            {
                schema = found;
                return true;
            }

            schema = null;
            return false;
        }

        /// <summary>
        /// Hash-based counterpart of the name lookup; it returns whichever schema was first
        /// registered with that column hash.
        /// </summary>
        internal static bool TryGetRegisteredSchema(ulong schemaHash, out MerBufEntitySchema schema)
        {
            if (RegisteredSchemasByHash.TryGetValue(schemaHash, out var found))
            {
                schema = found;
                return true;
            }

            schema = null;
            return false;
        }

        /// <summary>
        /// Serialises the provided entity instance using the given schema and returns a single-row MerBuf document.
        /// </summary>
        /// <param name="entity">Entity instance to serialise.</param>
        /// <param name="schema">Schema describing the entity layout.</param>
        /// <returns>MerBuf document containing a single row derived from the entity.</returns>
        public static MerBufDocument WriteSingle(object entity, MerBufEntitySchema schema)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            if (schema == null)
            {
                throw new ArgumentNullException(nameof(schema));
            }

            // The plan is keyed on the runtime type of the entity, not a declared type, so a
            // derived instance gets its own plan and its own reflected members.
            var plan = GetPlan(entity.GetType(), schema);
            // Produces one column data object per schema column, in schema order.
            var columns = plan.Serialize(entity);
            return new MerBufDocument(MerBufVersion.V1, 1u, columns, null);
        }

        /// <summary>
        /// Reconstructs an entity instance from a MerBuf document using the provided schema.
        /// </summary>
        /// <typeparam name="T">The entity type.</typeparam>
        /// <param name="document">MerBuf document to decode.</param>
        /// <param name="schema">Schema describing the entity layout.</param>
        /// <returns>An entity instance populated from the document.</returns>
        public static T ReadSingle<T>(MerBufDocument document, MerBufEntitySchema schema) where T : class
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            if (schema == null)
            {
                throw new ArgumentNullException(nameof(schema));
            }

            // Here the plan is keyed on T itself, so T must be the concrete type whose members
            // match the schema.
            var plan = GetPlan(typeof(T), schema);
            // The plan's deserializer returns object; the cast is safe in practice because the
            // plan was built for typeof(T).
            return (T)plan.Deserialize(document);
        }

        private static SerializerPlan GetPlan(Type entityType, MerBufEntitySchema schema)
        {
            // The static lambda keeps the factory free of captures. Under concurrent first use,
            // ConcurrentDictionary may run BuildPlan more than once, but only one result is stored
            // and returned to all callers.
            return Plans.GetOrAdd((entityType, schema), static key => BuildPlan(key.Item1, key.Item2));
        }

        /// <summary>
        /// Turns a struct schema name into a registered schema. It throws when the name is blank or
        /// has not been registered, and BuildPlan calls it while building a plan, so the failure
        /// surfaces on first serialization or deserialization.
        /// </summary>
        private static MerBufEntitySchema ResolveRegisteredSchema(string schemaName)
        {
            if (string.IsNullOrWhiteSpace(schemaName))
            {
                throw new ArgumentException("Schema name must be provided for struct columns.", nameof(schemaName));
            }

            if (RegisteredSchemas.TryGetValue(schemaName, out var found))
            {
                return found;
            }

            throw new InvalidOperationException($"MerBuf schema '{schemaName}' has not been registered. Call MerBufEntitySerializer.RegisterSchemas before serializing struct columns.");
        }

        /// <summary>
        /// Derives a collection's element type. Foo[] gives Foo and List&lt;Foo&gt; gives Foo
        /// through the IList branch. HashSet&lt;Foo&gt; gives Foo through its
        /// IEnumerable&lt;Foo&gt; interface. A non-generic type, even one deriving from
        /// List&lt;Foo&gt;, gives null because both generic checks require IsGenericType.
        /// </summary>
        private static Type GetCollectionElementType(Type propertyType)
        {
            if (propertyType.IsArray)
            {
                return propertyType.GetElementType();
            }

            // Any generic type that also implements the non-generic IList is assumed to carry its
            // element type as the first generic argument.
            if (propertyType.IsGenericType && typeof(IList).IsAssignableFrom(propertyType))
            {
                return propertyType.GetGenericArguments()[0];
            }

            if (propertyType.IsGenericType)
            {
                // The type itself is appended to its interfaces so that a property declared
                // directly as IEnumerable<Foo> is also matched.
                var enumerable = propertyType.GetInterfaces()
                    .Concat(new[] { propertyType })
                    .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>));

                if (enumerable != null)
                {
                    return enumerable.GetGenericArguments()[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves each schema column to a member accessor and its struct schemas up front. It
        /// then returns two closures that share the resulting column plan array. Failures such as a
        /// missing member or an unregistered struct schema are thrown here, while building the
        /// plan, rather than per call.
        /// </summary>
        private static SerializerPlan BuildPlan(Type entityType, MerBufEntitySchema schema)
        {
            var columnPlans = schema.Columns
                .Select(column =>
                {
                    // Throws if the entity type has neither a matching property nor a matching
                    // backing field, so every column must map to some member.
                    var member = FindMember(entityType, schema.Prefix, column.Name);
                    MerBufEntitySchema structSchema = null;
                    MerBufEntitySchema elementStructSchema = null;
                    Type structElementType = null;

                    // The column's own StructSchemaName takes precedence; the schema-level
                    // StructColumnSchemas map is consulted only when no struct or element schema
                    // was set yet.
                    if (!string.IsNullOrWhiteSpace(column.StructSchemaName))
                    {
                        var resolved = ResolveRegisteredSchema(column.StructSchemaName);
                        // For array columns the registered schema describes each element, and the
                        // element type is read from the member type, for example Foo from
                        // List<Foo>.
                        if (column.IsArray)
                        {
                            elementStructSchema = resolved;
                            // Can be null for types GetCollectionElementType does not understand;
                            // CreateStructArray and ExtractStructArray then retry with the
                            // property type and throw if it still cannot be determined.
                            structElementType = GetCollectionElementType(member.MemberType);
                        }
                        else
                        {
                            structSchema = resolved;
                        }
                    }

                    // The schema-level map is keyed by column name and is only a fallback; a blank
                    // mapped name is ignored, leaving both struct schemas null.
                    if (structSchema == null && elementStructSchema == null && schema.StructColumnSchemas.TryGetValue(column.Name, out var schemaName) && !string.IsNullOrWhiteSpace(schemaName))
                    {
                        var resolved = ResolveRegisteredSchema(schemaName);
                        if (column.IsArray)
                        {
                            elementStructSchema = resolved;
                            if (structElementType == null)
                            {
                                structElementType = GetCollectionElementType(member.MemberType);
                            }
                        }
                        else
                        {
                            structSchema = resolved;
                        }
                    }

                    // Non-struct columns end up with all three struct fields null, which the
                    // converter ignores for scalar types.
                    return new ColumnPlan(member, column, structSchema, elementStructSchema, structElementType);
                })
                .ToArray();

            // Both closures capture the same columnPlans array, so write and read use the same
            // column order. Document column i always corresponds to schema column i.
            return new SerializerPlan(
                entity =>
                {
                    var values = new MerBufColumnData[columnPlans.Length];
                    for (var i = 0; i < columnPlans.Length; i++)
                    {
                        var columnPlan = columnPlans[i];
                        // For the Id property this getter may read a backing field instead of the
                        // property; see CreateValueGetter.
                        var value = columnPlan.Getter(entity);
                        // Chunked-array members are not serialized as the wrapper object. Their
                        // GetLoadedValuesSnapshot result is written instead, so only what that
                        // snapshot returns reaches the column.
                        if (columnPlan.Definition.IsArray && TryGetChunkedArrayLoadedValues(value, out var loadedValues))
                        {
                            value = loadedValues;
                        }

                        // Struct schemas and the element type were resolved in BuildPlan, so no
                        // schema lookup happens per entity here.
                        values[i] = MerBufValueConverter.Create(
                            columnPlan.Definition,
                            value,
                            columnPlan.MemberType,
                            columnPlan.StructSchema,
                            columnPlan.ElementStructSchema,
                            columnPlan.StructElementType);
                    }

                    return values;
                },
                document =>
                {
                    // ReadSingle only accepts documents with exactly one row; a multi-row document
                    // must be split before it is read.
                    if (document.RowCount != 1)
                    {
                        throw new InvalidOperationException($"MerBuf payload for '{schema.Name}' must contain exactly one row, but contained {document.RowCount} rows.");
                    }

                    // Columns are matched by position, so a count mismatch is rejected before any
                    // conversion.
                    if (document.Columns.Count != columnPlans.Length)
                    {
                        throw new InvalidOperationException($"MerBuf column count mismatch for '{schema.Name}'. Expected {columnPlans.Length}, payload had {document.Columns.Count}.");
                    }

                    // Only a parameterless instance constructor is looked up, public or not. It is
                    // reflected on every deserialization, not cached in the plan.
                    var ctor = entityType.GetConstructor(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        binder: null,
                        types: Type.EmptyTypes,
                        modifiers: null);

                    // Falls back to an uninitialized object when there is no usable parameterless
                    // constructor. In that case no constructor or field initializer runs, so
                    // ArrayProperty and ChunkedArrayProperty members stay null and the assign
                    // steps below throw for them.
                    object CreateInstance()
                    {
                        if (ctor == null)
                        {
                            return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(entityType);
                        }

                        try
                        {
                            return ctor.Invoke(null);
                        }
                        catch (MissingMethodException)
                        {
                            return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(entityType);
                        }
                        catch (MemberAccessException)
                        {
                            return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(entityType);
                        }
                        catch (TargetInvocationException invocationEx) when (invocationEx.InnerException is MissingMethodException or MemberAccessException)
                        {
                            return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(entityType);
                        }
                    }

                    var instance = CreateInstance();
                    if (instance == null)
                    {
                        throw new InvalidOperationException($"Unable to create instance of {entityType.FullName} for MerBuf deserialization.");
                    }

                    // Every decoded column value is kept by name, ignoring case, so
                    // ApplyChunkedArraySystemState can later find the companion Chk columns of
                    // each chunked array.
                    var decodedValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                    // The loop pairs plan index with document column index, so a document written
                    // with a different column order decodes into the wrong members without any
                    // name check.
                    for (var index = 0; index < columnPlans.Length; index++)
                    {
                        var columnPlan = columnPlans[index];
                        var columnData = document.Columns[index];
                        // Conversion is driven by the schema definition and the member's declared
                        // type, not by any type information in the document column.
                        var value = MerBufValueConverter.Extract(columnPlan.Definition, columnData, columnPlan.MemberType, columnPlan.StructSchema, columnPlan.ElementStructSchema, columnPlan.StructElementType);
                        decodedValues[columnPlan.Definition.Name] = value;

                        // The checks run in a fixed order. Chunked arrays are filled in place
                        // through their own methods, then ArrayProperty types through SetAll. Only
                        // other members are replaced through their setter, which throws for a
                        // member without one.
                        if (TryAssignChunkedArrayProperty(instance, columnPlan, value))
                        {
                            continue;
                        }

                        if (TryAssignArrayProperty(instance, columnPlan, value))
                        {
                            continue;
                        }

                        columnPlan.SetValue(instance, value);
                    }

                    // Runs only after every column is decoded, so the Chk count and version
                    // columns are available whatever their position relative to the array column.
                    ApplyChunkedArraySystemState(instance, columnPlans, decodedValues);

                    return instance;
                });
        }

        /// <summary>
        /// Looks for a property by exact name, then ignoring case, then by a manual
        /// case-insensitive scan. If none is found it looks for a backing field named after the
        /// column. The returned accessor is what both plan closures use to read and write the
        /// member.
        /// </summary>
        private static MemberAccessor FindMember(Type entityType, string schemaPrefix, string columnName)
        {
            var property = entityType.GetProperty(columnName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                           ?? entityType.GetProperty(columnName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase)
                           ?? entityType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                               .FirstOrDefault(p => string.Equals(p.Name, columnName, StringComparison.OrdinalIgnoreCase));

            if (property != null)
            {
                // Every property must be readable, because serialization always goes through the
                // getter.
                if (!property.CanRead)
                {
                    throw new InvalidOperationException($"Property '{entityType.FullName}.{property.Name}' must be readable and writable for MerBuf serialization.");
                }

                // Chunked-array properties may be get-only, since deserialization fills the
                // existing instance instead of assigning a new one.
                var isChunkedArrayProperty = IsChunkedArrayPropertyType(property.PropertyType, out _);
                if (!property.CanWrite && !isChunkedArrayProperty)
                {
                    throw new InvalidOperationException($"Property '{entityType.FullName}.{property.Name}' must be readable and writable for MerBuf serialization.");
                }

                // The getter may be redirected to a backing field when the property is named Id.
                var getter = CreateValueGetter(entityType, property);

                // A get-only chunked-array property gets a null setter; ColumnPlan.SetValue throws
                // if that setter is ever needed.
                var setter = property.CanWrite
                    ? (object instance, object value) => property.SetValue(instance, value)
                    : (Action<object, object>)null;

                return new MemberAccessor(property.Name, property.PropertyType, getter, setter);
            }

            // Reached only when no property matches; fields are always both read and written.
            var backingField = FindBackingField(entityType, schemaPrefix, columnName);
            if (backingField != null)
            {
                return new MemberAccessor(
                    backingField.Name,
                    backingField.FieldType,
                    instance => backingField.GetValue(instance),
                    (instance, value) => backingField.SetValue(instance, value));
            }

            throw new InvalidOperationException($"Property or backing field '{columnName}' was not found on type '{entityType.FullName}'.");
        }

        /// <summary>
        /// Builds candidate field names from the column name. With prefix "Ord" and column
        /// "OrderId" the candidates are "_Ord_ORDER_ID", "_ORDER_ID" and "_OrderId", tried in that
        /// order with an exact match. A final pass accepts a case-insensitive match against any
        /// candidate.
        /// </summary>
        private static FieldInfo FindBackingField(Type entityType, string schemaPrefix, string columnName)
        {
            var candidates = new List<string>();
            var canonicalDbName = ToCanonicalDbName(columnName);

            if (!string.IsNullOrWhiteSpace(schemaPrefix))
            {
                // The prefixed form is tried first only when a prefix exists.
                candidates.Add($"_{schemaPrefix}_{canonicalDbName}");
            }

            candidates.Add($"_{canonicalDbName}");
            candidates.Add($"_{columnName}");

            foreach (var candidate in candidates)
            {
                var field = entityType.GetField(
                    candidate,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (field != null)
                {
                    return field;
                }
            }

            // Returns null when no candidate matches even ignoring case; FindMember then throws.
            return entityType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(f => candidates.Any(candidate => string.Equals(f.Name, candidate, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Converts a PascalCase name to upper snake case. "OrderId" becomes "ORDER_ID" and
        /// "Item2Count" becomes "ITEM2_COUNT", because a digit before an upper-case letter also
        /// splits. "HTTPServer" becomes "HTTP_SERVER": the last capital of an acronym splits when a
        /// lower-case letter follows it.
        /// </summary>
        private static string ToCanonicalDbName(string niceName)
        {
            // Blank input yields an empty string; the backing-field candidates then reduce to "_",
            // or to the prefixed form ending in "_".
            if (string.IsNullOrWhiteSpace(niceName))
            {
                return string.Empty;
            }

            var chars = new List<char>(niceName.Length + 8);

            for (var index = 0; index < niceName.Length; index++)
            {
                var current = niceName[index];
                if (index > 0 && char.IsUpper(current))
                {
                    var previous = niceName[index - 1];
                    var hasNext = index + 1 < niceName.Length;
                    var nextIsLower = hasNext && char.IsLower(niceName[index + 1]);

                    // An upper-case letter gets an underscore before it if it ends a lower-case or
                    // digit run, or if it starts a new word before a lower-case letter.
                    if (char.IsLower(previous) || char.IsDigit(previous) || nextIsLower)
                    {
                        chars.Add('_');
                    }
                }

                chars.Add(char.ToUpperInvariant(current));
            }

            return new string(chars.ToArray());
        }

        /// <summary>
        /// For a property named exactly "Id", reads a field instead when one exists with the same
        /// type whose name ends in "_ID" and has exactly one underscore after the first character.
        /// For example, "_ORDER_ID" qualifies and "_ORDER_LINE_ID" does not. Every other property
        /// is read through the property itself.
        /// </summary>
        private static Func<object, object> CreateValueGetter(Type entityType, PropertyInfo property)
        {
            if (string.Equals(property.Name, "Id", StringComparison.Ordinal))
            {
                var backingField = entityType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(field => field.FieldType == property.PropertyType)
                    .Where(field => field.Name.EndsWith("_ID", StringComparison.Ordinal))
                    .Where(field =>
                    {
                        var name = field.Name;
                        // The search starts at index 1, so a leading underscore is not counted. A
                        // field named just "_ID" finds no further underscore and is rejected.
                        var firstUnderscore = name.IndexOf('_', 1);
                        if (firstUnderscore < 0)
                        {
                            return false;
                        }

                        var lastUnderscore = name.LastIndexOf('_');
                        // Equal first and last positions mean there is a single separating
                        // underscore, which rules out multi-segment names.
                        return firstUnderscore == lastUnderscore;
                    })
                    .FirstOrDefault();

                if (backingField != null)
                {
                    // The first qualifying field in reflection order wins when several match.
                    return instance => backingField.GetValue(instance);
                }
            }

            return instance => property.GetValue(instance);
        }

        /// <summary>
        /// Returns false for null and for anything that is not a ChunkedArrayProperty. Otherwise it
        /// invokes the public parameterless GetLoadedValuesSnapshot and returns its result, which
        /// is serialized in place of the wrapper.
        /// </summary>
        private static bool TryGetChunkedArrayLoadedValues(object propertyValue, out object loadedValues)
        {
            loadedValues = null;
            if (propertyValue == null || !IsChunkedArrayPropertyType(propertyValue.GetType(), out _))
            {
                return false;
            }

            // The method is found by name at run time, so the chunked-array type must expose it as
            // a public instance method; otherwise serialization throws.
            var snapshotMethod = propertyValue.GetType().GetMethod("GetLoadedValuesSnapshot", BindingFlags.Instance | BindingFlags.Public);
            if (snapshotMethod == null)
            {
                throw new InvalidOperationException($"ChunkedArrayProperty type '{propertyValue.GetType().FullName}' did not expose GetLoadedValuesSnapshot for MerBuf serialization.");
            }

            loadedValues = snapshotMethod.Invoke(propertyValue, Array.Empty<object>());
            return true;
        }

        /// <summary>
        /// Fills an existing chunked-array instance from the decoded values. It first resets its
        /// system state to the decoded length with default versions, then replaces the loaded
        /// window starting at offset 0. It returns false for other member types so the caller tries
        /// the next strategy.
        /// </summary>
        private static bool TryAssignChunkedArrayProperty(object instance, ColumnPlan plan, object value)
        {
            if (!IsChunkedArrayPropertyType(plan.MemberType, out var elementType))
            {
                return false;
            }

            // The instance must already exist on the entity; a null here usually means it was
            // created without running a constructor.
            var chunkedArray = plan.Getter(instance);
            if (chunkedArray == null)
            {
                throw new InvalidOperationException($"ChunkedArrayProperty '{plan.MemberName}' on '{instance.GetType().FullName}' was null during MerBuf deserialization. Ensure the constructor initializes all ChunkedArrayProperty fields.");
            }

            // Normalizes the decoded value to both a List<T> and a T[] of the chunked array's
            // element type.
            var converted = BuildArrayPropertyArguments(value, elementType);
            var bindingFlags = BindingFlags.Instance | BindingFlags.Public;
            var chunkedArrayType = chunkedArray.GetType();
            // This baseline state uses the element count as the total, no head or tail chunk,
            // version 0, storage, order and cursor versions of 1, and false or zero for the rest.
            // ApplyChunkedArraySystemState may overwrite it later if a ChkCount column was
            // decoded.
            InvokeChunkedApplySystemState(chunkedArray, converted.Arr.Length, null, null, 0, 1, 1, 1, false, false, 0d, 0, 0, false, false, false);
            // The four-parameter ReplaceLoadedWindow is matched by name and arity only; its third
            // parameter must be an enum with a member named LoadedWindow.
            var replaceMethod = chunkedArrayType.GetMethods(bindingFlags)
                .FirstOrDefault(m => string.Equals(m.Name, "ReplaceLoadedWindow", StringComparison.Ordinal) && m.GetParameters().Length == 4);

            if (replaceMethod == null)
            {
                throw new InvalidOperationException($"ChunkedArrayProperty type '{chunkedArrayType.FullName}' did not expose ReplaceLoadedWindow for MerBuf deserialization.");
            }

            // The enum value is parsed by name against the parameter's own enum type, so it still
            // resolves if that enum's declaring type changes.
            var sourceKind = Enum.Parse(replaceMethod.GetParameters()[2].ParameterType, "LoadedWindow");
            // Arguments are the new items, a starting position of 0 and the LoadedWindow source
            // kind, with null for the fourth parameter.
            replaceMethod.Invoke(chunkedArray, new object[] { converted.List, 0L, sourceKind, null });
            return true;
        }

        /// <summary>
        /// For each chunked-array column that has a decoded "&lt;Name&gt;ChkCount" companion,
        /// pushes the full persisted system state into the instance. A missing companion column
        /// falls back to a default, for example 1 for the storage, order and cursor versions.
        /// </summary>
        private static void ApplyChunkedArraySystemState(object instance, IReadOnlyList<ColumnPlan> columnPlans, IReadOnlyDictionary<string, object> decodedValues)
        {
            foreach (var columnPlan in columnPlans)
            {
                if (!IsChunkedArrayPropertyType(columnPlan.MemberType, out _))
                {
                    continue;
                }

                // For a column named "Lines" the companion columns are "LinesChkCount",
                // "LinesChkHeadId" and so on. The dictionary ignores case, so their names only
                // need to match case-insensitively.
                var countColumnName = $"{columnPlan.Definition.Name}ChkCount";
                // Without a count column the state set by TryAssignChunkedArrayProperty is kept.
                if (!decodedValues.TryGetValue(countColumnName, out _))
                {
                    continue;
                }

                var chunkedArray = columnPlan.Getter(instance);
                if (chunkedArray == null)
                {
                    throw new InvalidOperationException($"ChunkedArrayProperty '{columnPlan.MemberName}' on '{instance.GetType().FullName}' was null during MerBuf system-state hydration.");
                }

                // Here isParentSaved is passed as false and resetChanged as true, unlike the
                // baseline call, which passes false for both.
                InvokeChunkedApplySystemState(
                    chunkedArray,
                    ConvertToInt64(decodedValues[countColumnName], countColumnName, 0L),
                    ConvertToNullableInt64(GetDecodedValue(decodedValues, $"{columnPlan.Definition.Name}ChkHeadId"), $"{columnPlan.Definition.Name}ChkHeadId"),
                    ConvertToNullableInt64(GetDecodedValue(decodedValues, $"{columnPlan.Definition.Name}ChkTailId"), $"{columnPlan.Definition.Name}ChkTailId"),
                    ConvertToInt64(GetDecodedValue(decodedValues, $"{columnPlan.Definition.Name}ChkVersion"), $"{columnPlan.Definition.Name}ChkVersion", 0L),
                    ConvertToInt32(GetDecodedValue(decodedValues, $"{columnPlan.Definition.Name}ChkStorageVersion"), $"{columnPlan.Definition.Name}ChkStorageVersion", 1),
                    ConvertToInt32(GetDecodedValue(decodedValues, $"{columnPlan.Definition.Name}ChkOrderVersion"), $"{columnPlan.Definition.Name}ChkOrderVersion", 1),
                    ConvertToInt32(GetDecodedValue(decodedValues, $"{columnPlan.Definition.Name}ChkCursorVersion"), $"{columnPlan.Definition.Name}ChkCursorVersion", 1),
                    false,
                    true,
                    ConvertToDouble(GetDecodedValue(decodedValues, $"{columnPlan.Definition.Name}ChkFragmentationRatio"), $"{columnPlan.Definition.Name}ChkFragmentationRatio", 0d),
                    ConvertToInt32(GetDecodedValue(decodedValues, $"{columnPlan.Definition.Name}ChkDeletedSlotCount"), $"{columnPlan.Definition.Name}ChkDeletedSlotCount", 0),
                    ConvertToInt32(GetDecodedValue(decodedValues, $"{columnPlan.Definition.Name}ChkPhysicalSlotCount"), $"{columnPlan.Definition.Name}ChkPhysicalSlotCount", 0),
                    ConvertToBool(GetDecodedValue(decodedValues, $"{columnPlan.Definition.Name}ChkRepairNeeded"), $"{columnPlan.Definition.Name}ChkRepairNeeded", false),
                    ConvertToBool(GetDecodedValue(decodedValues, $"{columnPlan.Definition.Name}ChkDefragRecommended"), $"{columnPlan.Definition.Name}ChkDefragRecommended", false),
                    ConvertToBool(GetDecodedValue(decodedValues, $"{columnPlan.Definition.Name}ChkInlineMigrationPending"), $"{columnPlan.Definition.Name}ChkInlineMigrationPending", false));
            }
        }

        /// <summary>
        /// Returns null for absent keys, so each converter below applies its default instead of
        /// throwing.
        /// </summary>
        private static object GetDecodedValue(IReadOnlyDictionary<string, object> decodedValues, string key)
        {
            return decodedValues.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// A null value gives the default, a boxed long is returned as is, and anything else goes
        /// through invariant-culture Convert, which throws on a non-numeric string or on overflow.
        /// </summary>
        private static long ConvertToInt64(object value, string columnName, long defaultValue = 0)
        {
            if (value == null)
            {
                return defaultValue;
            }

            if (value is long asInt64)
            {
                return asInt64;
            }

            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unlike the other converters, this keeps null as null, so an absent head or tail id stays
        /// unset.
        /// </summary>
        private static long? ConvertToNullableInt64(object value, string columnName)
        {
            if (value == null)
            {
                return null;
            }

            if (value is long asInt64)
            {
                return asInt64;
            }

            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A boxed int passes straight through; other numeric types are converted and throw
        /// OverflowException outside the Int32 range.
        /// </summary>
        private static int ConvertToInt32(object value, string columnName, int defaultValue = 0)
        {
            if (value == null)
            {
                return defaultValue;
            }

            if (value is int asInt32)
            {
                return asInt32;
            }

            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Strings are parsed with the invariant culture, so "0.25" works in any current culture.
        /// </summary>
        private static double ConvertToDouble(object value, string columnName, double defaultValue = 0)
        {
            if (value == null)
            {
                return defaultValue;
            }

            if (value is double asDouble)
            {
                return asDouble;
            }

            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Convert.ToBoolean accepts the strings "True" and "False" in any case, and numbers where
        /// only zero is false.
        /// </summary>
        private static bool ConvertToBool(object value, string columnName, bool defaultValue = false)
        {
            if (value == null)
            {
                return defaultValue;
            }

            if (value is bool asBool)
            {
                return asBool;
            }

            return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Calls the chunked array's public ApplySystemState by reflection. It supports a
        /// 9-parameter form, which receives the counts, chunk ids, versions and the two flags, and
        /// a 15-parameter form, which also receives the fragmentation and repair fields. Any other
        /// arity throws.
        /// </summary>
        private static void InvokeChunkedApplySystemState(
            object chunkedArrayInstance,
            long totalCount,
            long? headChunkId,
            long? tailChunkId,
            long collectionVersion,
            int storageVersion,
            int orderVersion,
            int cursorVersion,
            bool isParentSaved,
            bool resetChanged,
            double fragmentationRatio,
            int deletedSlotCount,
            int physicalSlotCount,
            bool repairNeeded,
            bool defragRecommended,
            bool pendingInlineArrayMigration)
        {
            // The method is looked up by name only, so the chunked-array type must declare a
            // single public instance ApplySystemState.
            var applySystemStateMethod = chunkedArrayInstance.GetType().GetMethod("ApplySystemState", BindingFlags.Instance | BindingFlags.Public);
            if (applySystemStateMethod == null)
            {
                throw new InvalidOperationException($"ChunkedArrayProperty type '{chunkedArrayInstance.GetType().FullName}' did not expose ApplySystemState for MerBuf deserialization.");
            }

            var parameters = applySystemStateMethod.GetParameters();
            object[] arguments;
            // Argument order follows the declared parameter order of this helper; both forms share
            // the same first nine arguments.
            switch (parameters.Length)
            {
                case 9:
                    arguments = new object[]
                    {
                        totalCount,
                        headChunkId,
                        tailChunkId,
                        collectionVersion,
                        storageVersion,
                        orderVersion,
                        cursorVersion,
                        isParentSaved,
                        resetChanged
                    };
                    break;
                case 15:
                    arguments = new object[]
                    {
                        totalCount,
                        headChunkId,
                        tailChunkId,
                        collectionVersion,
                        storageVersion,
                        orderVersion,
                        cursorVersion,
                        isParentSaved,
                        resetChanged,
                        fragmentationRatio,
                        deletedSlotCount,
                        physicalSlotCount,
                        repairNeeded,
                        defragRecommended,
                        pendingInlineArrayMigration
                    };
                    break;
                default:
                    throw new InvalidOperationException($"ChunkedArrayProperty type '{chunkedArrayInstance.GetType().FullName}' exposed an unsupported ApplySystemState overload with {parameters.Length} parameters.");
            }

            applySystemStateMethod.Invoke(chunkedArrayInstance, arguments);
        }

        /// <summary>
        /// Fills an existing ArrayProperty-family instance through a SetAll-style method instead of
        /// replacing it. It returns false for other member types so the caller falls back to the
        /// plain setter.
        /// </summary>
        private static bool TryAssignArrayProperty(object instance, ColumnPlan plan, object value)
        {
            if (!IsArrayPropertyType(plan.MemberType, out var elementType))
            {
                return false;
            }

            // Like chunked arrays, the instance must already exist; it is never created here.
            var arrayInstance = plan.Getter(instance);
            if (arrayInstance == null)
            {
                throw new InvalidOperationException($"ArrayProperty '{plan.MemberName}' on '{instance.GetType().FullName}' was null during MerBuf deserialization. Ensure the constructor initializes all ArrayProperty fields.");
            }

            // The exact parameter types for SetAll overload resolution are built from the element
            // type, for example IList<int> and int[] for int.
            var listType = typeof(System.Collections.Generic.IList<>).MakeGenericType(elementType);
            var arrayType = elementType.MakeArrayType();
            var bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            var converted = BuildArrayPropertyArguments(value, elementType);

            // Overloads are tried in a fixed order, and the first one found wins: public or
            // non-public SetAll(IList<T>), then SetAll(T[]), then _SetAll(IList<T>).
            var setAllList = arrayInstance.GetType().GetMethod("SetAll", bindingFlags, null, new[] { listType }, null);
            if (setAllList != null)
            {
                setAllList.Invoke(arrayInstance, new[] { converted.List });
                return true;
            }

            var setAllArray = arrayInstance.GetType().GetMethod("SetAll", bindingFlags, null, new[] { arrayType }, null);
            if (setAllArray != null)
            {
                setAllArray.Invoke(arrayInstance, new object[] { converted.Arr });
                return true;
            }

            var internalSetAll = arrayInstance.GetType().GetMethod("_SetAll", bindingFlags, null, new[] { listType }, null);
            if (internalSetAll != null)
            {
                internalSetAll.Invoke(arrayInstance, new[] { converted.List });
                return true;
            }

            throw new InvalidOperationException($"ArrayProperty type '{arrayInstance.GetType().FullName}' did not expose a supported SetAll overload for MerBuf deserialization.");
        }

        /// <summary>
        /// Normalizes a decoded value into a fresh T[] and a matching List&lt;T&gt; for the given
        /// element type. Null becomes an empty array. For example, an int[] {1, 2} with element
        /// type long goes through the enumerable branch and yields long[] {1, 2}.
        /// </summary>
        private static (object List, Array Arr) BuildArrayPropertyArguments(object value, Type elementType)
        {
            Array array;

            if (value == null)
            {
                // An absent column value is treated as an empty collection rather than left null.
                array = Array.CreateInstance(elementType, 0);
            }
            else if (value is Array arr && arr.GetType().GetElementType() == elementType)
            {
                // An array of exactly the element type is copied, so the caller's array and the
                // result never share storage.
                array = Array.CreateInstance(elementType, arr.Length);
                Array.Copy(arr, array, arr.Length);
            }
            else if (value is IEnumerable enumerable)
            {
                // Items are buffered first because a plain IEnumerable has no count for sizing the
                // typed array.
                var temp = new System.Collections.Generic.List<object>();
                foreach (var item in enumerable)
                {
                    temp.Add(item);
                }

                array = Array.CreateInstance(elementType, temp.Count);
                for (var i = 0; i < temp.Count; i++)
                {
                    object element = temp[i];
                    if (element == null)
                    {
                        // Null items are only accepted for reference types and Nullable<T>; a null
                        // in an int collection throws.
                        if (elementType.IsValueType && Nullable.GetUnderlyingType(elementType) == null)
                        {
                            throw new InvalidOperationException($"Unable to assign null to non-nullable ArrayProperty element type '{elementType.FullName}'.");
                        }

                        array.SetValue(null, i);
                    }
                    else
                    {
                        if (!elementType.IsInstanceOfType(element))
                        {
                            // Mismatched items go through Convert.ChangeType, which throws for
                            // types that are not IConvertible, such as a string into a Guid.
                            element = Convert.ChangeType(element, elementType, CultureInfo.InvariantCulture);
                        }

                        array.SetValue(element, i);
                    }
                }
            }
            else
            {
                throw new InvalidOperationException($"Unable to convert value of type '{value.GetType().FullName}' to '{elementType.FullName}[]' for ArrayProperty assignment.");
            }

            // The list is built from the already converted array, so both returned forms hold
            // identical elements.
            var list = (IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(elementType));
            foreach (var item in array)
            {
                list.Add(item);
            }

            return (list, array);
        }

        /// <summary>
        /// Walks the base-class chain and matches generic type definitions by full name against the
        /// ArrayProperty family in both namespace variants. Interfaces are not examined, and on a
        /// match the generic argument becomes the element type.
        /// </summary>
        private static bool IsArrayPropertyType(Type propertyType, out Type elementType)
        {
            var type = propertyType;

            while (type != null && type != typeof(object))
            {
                if (type.IsGenericType)
                {
                    var generic = type.GetGenericTypeDefinition().FullName;
                    if (string.Equals(generic, "CommonCore.ArrayProperty`1", StringComparison.Ordinal)
                        || string.Equals(generic, "CommonCore.ArrayPropertyReadOnly`1", StringComparison.Ordinal)
                        || string.Equals(generic, "CommonCore.BaseArrayProperty`1", StringComparison.Ordinal)
                        || string.Equals(generic, "RalraRia.CommonCore.ArrayProperty`1", StringComparison.Ordinal)
                        || string.Equals(generic, "RalraRia.CommonCore.ArrayPropertyReadOnly`1", StringComparison.Ordinal)
                        || string.Equals(generic, "RalraRia.CommonCore.BaseArrayProperty`1", StringComparison.Ordinal))
                    {
                        elementType = type.GetGenericArguments()[0];
                        return true;
                    }
                }

                type = type.BaseType;
            }

            elementType = typeof(object);
            return false;
        }

        /// <summary>
        /// Same base-class walk as IsArrayPropertyType, but recognizes only ChunkedArrayProperty`1.
        /// A type derived from ChunkedArrayProperty&lt;int&gt; reports int.
        /// </summary>
        private static bool IsChunkedArrayPropertyType(Type propertyType, out Type elementType)
        {
            var type = propertyType;

            while (type != null && type != typeof(object))
            {
                if (type.IsGenericType)
                {
                    var generic = type.GetGenericTypeDefinition().FullName;
                    if (string.Equals(generic, "CommonCore.ChunkedArrayProperty`1", StringComparison.Ordinal)
                        || string.Equals(generic, "RalraRia.CommonCore.ChunkedArrayProperty`1", StringComparison.Ordinal))
                    {
                        elementType = type.GetGenericArguments()[0];
                        return true;
                    }
                }

                type = type.BaseType;
            }

            elementType = typeof(object);
            return false;
        }

        /// <summary>
        /// The pair of closures produced by BuildPlan; they share the same column plans.
        /// </summary>
        private sealed record SerializerPlan(
            Func<object, MerBufColumnData[]> Serialize,
            Func<MerBufDocument, object> Deserialize);

        /// <summary>
        /// Binds one schema column to its entity member and the struct schemas resolved for it at
        /// plan-build time.
        /// </summary>
        private sealed class ColumnPlan
        {
            public ColumnPlan(
                MemberAccessor member,
                MerBufColumnDefinition definition,
                MerBufEntitySchema structSchema,
                MerBufEntitySchema elementStructSchema,
                Type structElementType)
            {
                // The member and definition are required; the three struct fields are optional and
                // stay null for non-struct columns.
                Member = member ?? throw new ArgumentNullException(nameof(member));
                Definition = definition ?? throw new ArgumentNullException(nameof(definition));
                StructSchema = structSchema;
                ElementStructSchema = elementStructSchema;
                StructElementType = structElementType;
            }

            public MemberAccessor Member { get; }

            public MerBufColumnDefinition Definition { get; }

            public MerBufEntitySchema StructSchema { get; }

            public MerBufEntitySchema ElementStructSchema { get; }

            public Type StructElementType { get; }

            /// <summary>
            /// The getter and member type come from the accessor, so the Id backing-field redirect
            /// applies wherever Getter is used.
            /// </summary>
            public Func<object, object> Getter => Member.Getter;

            public string MemberName => Member.Name;

            public Type MemberType => Member.MemberType;

            /// <summary>
            /// Used only as the last assignment strategy, after the chunked-array and ArrayProperty
            /// checks have declined the member.
            /// </summary>
            public void SetValue(object instance, object value)
            {
                if (Member.Setter == null)
                {
                    throw new InvalidOperationException($"Property '{instance.GetType().FullName}.{MemberName}' must be readable and writable for MerBuf serialization.");
                }

                Member.Setter(instance, value);
            }
        }

        /// <summary>
        /// Name, declared type and delegates for a property or field; Setter is null only for
        /// get-only chunked-array properties.
        /// </summary>
        private sealed record MemberAccessor(
            string Name,
            Type MemberType,
            Func<object, object> Getter,
            Action<object, object> Setter);

        /// <summary>
        /// Converts between a single member value and one column of a one-row document. Create and
        /// Extract dispatch on the column's MerBuf type and its IsArray flag. Both recurse into
        /// MerBufEntitySerializer for nested struct columns.
        /// </summary>
        internal static class MerBufValueConverter
        {
            public static MerBufColumnData Create(
                MerBufColumnDefinition definition,
                object value,
                Type propertyType,
                MerBufEntitySchema structSchema,
                MerBufEntitySchema elementStructSchema,
                Type structElementType)
            {
                // For array columns the element schema is preferred, and the column schema is used
                // when only that one was set.
                if (definition.IsArray)
                {
                    var arraySchema = elementStructSchema ?? structSchema;
                    return CreateArray(definition, value, propertyType, arraySchema, structElementType);
                }
                return definition.Type switch
                {
                    MerBufType.Struct => CreateStruct(definition, value, propertyType, structSchema ?? elementStructSchema),
                    MerBufType.Bool => CreateFixed(definition, value, propertyType, ConvertToBool, ConvertToNullableBool),
                    MerBufType.Int8 => CreateFixed(definition, value, propertyType, ConvertToSByte, ConvertToNullableSByte),
                    MerBufType.UInt8 => CreateFixed(definition, value, propertyType, ConvertToByte, ConvertToNullableByte),
                    MerBufType.Int16 => CreateFixed(definition, value, propertyType, ConvertToInt16, ConvertToNullableInt16),
                    MerBufType.UInt16 => CreateFixed(definition, value, propertyType, ConvertToUInt16, ConvertToNullableUInt16),
                    MerBufType.Int32 => CreateFixed(definition, value, propertyType, ConvertToInt32, ConvertToNullableInt32),
                    MerBufType.UInt32 => CreateFixed(definition, value, propertyType, ConvertToUInt32, ConvertToNullableUInt32),
                    MerBufType.Int64 => CreateFixed(definition, value, propertyType, ConvertToInt64, ConvertToNullableInt64),
                    MerBufType.UInt64 => CreateFixed(definition, value, propertyType, ConvertToUInt64, ConvertToNullableUInt64),
                    MerBufType.Float32 => CreateFixed(definition, value, propertyType, ConvertToSingle, ConvertToNullableSingle),
                    MerBufType.Float64 => CreateFixed(definition, value, propertyType, ConvertToDouble, ConvertToNullableDouble),
                    MerBufType.Guid => CreateFixed(definition, value, propertyType, ConvertToGuid, ConvertToNullableGuid),
                    MerBufType.Decimal => CreateFixed(definition, value, propertyType, ConvertToDecimal, ConvertToNullableDecimal),
                    MerBufType.DateTime => CreateFixed(definition, value, propertyType, ConvertToDateTime, ConvertToNullableDateTime),
                    MerBufType.DateTimeOffset => CreateFixed(definition, value, propertyType, ConvertToDateTimeOffset, ConvertToNullableDateTimeOffset),
                    MerBufType.TimeSpan => CreateFixed(definition, value, propertyType, ConvertToTimeSpan, ConvertToNullableTimeSpan),
                    MerBufType.Int128 => CreateFixed(definition, value, propertyType, ConvertToInt128, ConvertToNullableInt128),
                    MerBufType.UInt128 => CreateFixed(definition, value, propertyType, ConvertToUInt128, ConvertToNullableUInt128),
                    MerBufType.Enum => CreateFixed(definition, value, propertyType, ConvertToInt32, ConvertToNullableInt32),
                    MerBufType.String => CreateString(definition, value, propertyType),
                    MerBufType.Bytes => CreateBinary(definition, value),
                    _ => throw new NotSupportedException($"MerBuf type '{definition.Type}' is not supported for column '{definition.Name}'.")
                };
            }

            public static object Extract(
                MerBufColumnDefinition definition,
                MerBufColumnData data,
                Type propertyType,
                MerBufEntitySchema structSchema,
                MerBufEntitySchema elementStructSchema,
                Type structElementType)
            {
                // Extract mirrors Create branch for branch, so a type written by one is read back
                // by the other.
                if (definition.IsArray)
                {
                    var arraySchema = elementStructSchema ?? structSchema;
                    return ExtractArray(definition, data, propertyType, arraySchema, structElementType);
                }
                return definition.Type switch
                {
                    MerBufType.Struct => ExtractStruct(data, propertyType, definition, structSchema ?? elementStructSchema),
                    MerBufType.Bool => ExtractFixed<bool>(data, propertyType, definition),
                    MerBufType.Int8 => ExtractFixed<sbyte>(data, propertyType, definition),
                    MerBufType.UInt8 => ExtractFixed<byte>(data, propertyType, definition),
                    MerBufType.Int16 => ExtractFixed<short>(data, propertyType, definition),
                    MerBufType.UInt16 => ExtractFixed<ushort>(data, propertyType, definition),
                    MerBufType.Int32 => ExtractFixed<int>(data, propertyType, definition),
                    MerBufType.UInt32 => ExtractFixed<uint>(data, propertyType, definition),
                    MerBufType.Int64 => ExtractFixed<long>(data, propertyType, definition),
                    MerBufType.UInt64 => ExtractFixed<ulong>(data, propertyType, definition),
                    MerBufType.Float32 => ExtractFixed<float>(data, propertyType, definition),
                    MerBufType.Float64 => ExtractFixed<double>(data, propertyType, definition),
                    MerBufType.Guid => ExtractFixed<Guid>(data, propertyType, definition),
                    MerBufType.Decimal => ExtractFixed<decimal>(data, propertyType, definition),
                    MerBufType.DateTime => ExtractFixed<DateTime>(data, propertyType, definition),
                    MerBufType.DateTimeOffset => ExtractFixed<DateTimeOffset>(data, propertyType, definition),
                    MerBufType.TimeSpan => ExtractFixed<TimeSpan>(data, propertyType, definition),
                    MerBufType.Int128 => ExtractFixed<Int128>(data, propertyType, definition),
                    MerBufType.UInt128 => ExtractFixed<UInt128>(data, propertyType, definition),
                    MerBufType.Enum => ExtractFixed<int>(data, propertyType, definition),
                    MerBufType.String => ExtractString(data, propertyType),
                    MerBufType.Bytes => ExtractBinary(data, propertyType),
                    _ => throw new NotSupportedException($"MerBuf type '{definition.Type}' is not supported for column '{definition.Name}'.")
                };
            }

            /// <summary>
            /// Writes one fixed-width value as a nullable column when AllowsNull says so, and as a
            /// non-nullable column otherwise. For example, an int? member becomes a nullable Int32
            /// column and a plain int member a non-nullable one, unless the definition marks the
            /// column Nullable.
            /// </summary>
            private static MerBufColumnData CreateFixed<T>(MerBufColumnDefinition definition, object value, Type propertyType, Func<object, T> converter, Func<object, T?> nullableConverter) where T : struct
            {
                if (AllowsNull(definition, propertyType))
                {
                    T? nullableValue = nullableConverter(value);
                    return MerBufColumnData.FromNullableFixed(definition, new[] { nullableValue });
                }

                var nonNullableValue = converter(value);
                return MerBufColumnData.FromFixed(definition, new[] { nonNullableValue });
            }

            /// <summary>
            /// Turns the value into text for a string column. JSON tokens become compact JSON,
            /// IFormattable values use the invariant culture so 1.5 is written as "1.5", and other
            /// types use ToString.
            /// </summary>
            private static MerBufColumnData CreateString(MerBufColumnDefinition definition, object value, Type propertyType)
            {
                string text = value switch
                {
                    null => null,
                    string s => s,
                    JToken token => token.ToString(Formatting.None),
                    IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                    _ => value.ToString()
                };

                return MerBufColumnData.FromStrings(definition, new[] { text });
            }

            /// <summary>
            /// Accepts byte[], ReadOnlyMemory&lt;byte&gt; and ArraySegment&lt;byte&gt;, copying the
            /// latter two into new arrays; any other non-null type throws.
            /// </summary>
            private static MerBufColumnData CreateBinary(MerBufColumnDefinition definition, object value)
            {
                byte[] bytes = value switch
                {
                    null => null,
                    byte[] array => array,
                    ReadOnlyMemory<byte> memory => memory.ToArray(),
                    ArraySegment<byte> segment => segment.ToArray(),
                    _ => throw new NotSupportedException($"Unable to convert value of type '{value.GetType().FullName}' to byte[] for column '{definition.Name}'.")
                };

                var data = MerBufColumnData.FromBinary(definition, new[] { bytes });
                return data;
            }

            /// <summary>
            /// Writes a nested struct by serializing the value with its own schema through
            /// WriteSingle. The resulting one-row document is encoded with StructWriterOptions and
            /// stored as a binary cell, so nesting depth is limited only by the recursion.
            /// </summary>
            private static MerBufColumnData CreateStruct(MerBufColumnDefinition definition, object value, Type propertyType, MerBufEntitySchema structSchema)
            {
                if (structSchema == null)
                {
                    throw new InvalidOperationException($"Column '{definition.Name}' references a struct schema but none was provided.");
                }

                var allowsNull = AllowsNull(definition, propertyType);

                // Null is stored as a null binary cell, but only when the column or member type
                // allows null.
                if (value == null)
                {
                    if (!allowsNull)
                    {
                        throw new InvalidOperationException($"Column '{definition.Name}' does not allow null values.");
                    }

                    return MerBufColumnData.FromBinary(definition, new byte[][] { null });
                }

                // WriteSingle uses the value's runtime type, so each nested type also gets its own
                // cached plan.
                var structDocument = MerBufEntitySerializer.WriteSingle(value, structSchema);
                var bytes = MerBuf.Write(structDocument, StructWriterOptions);
                return MerBufColumnData.FromBinary(definition, new[] { bytes });
            }

            /// <summary>
            /// Dispatches array columns by element type. Struct and string arrays have their own
            /// handlers. Every other supported type is converted to a T[] with null elements
            /// rejected. Bytes and unknown types throw.
            /// </summary>
            private static MerBufColumnData CreateArray(MerBufColumnDefinition definition, object value, Type propertyType, MerBufEntitySchema elementStructSchema, Type structElementType)
            {
                return definition.Type switch
                {
                    MerBufType.Struct => CreateStructArray(definition, value, propertyType, elementStructSchema, structElementType),
                    MerBufType.String => CreateStringArray(definition, value),
                    MerBufType.Bool => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<bool>(v, allowNulls: false)),
                    MerBufType.Int8 => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<sbyte>(v, allowNulls: false)),
                    MerBufType.UInt8 => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<byte>(v, allowNulls: false)),
                    MerBufType.Int16 => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<short>(v, allowNulls: false)),
                    MerBufType.UInt16 => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<ushort>(v, allowNulls: false)),
                    MerBufType.Int32 => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<int>(v, allowNulls: false)),
                    MerBufType.Enum => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<int>(v, allowNulls: false)),
                    MerBufType.UInt32 => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<uint>(v, allowNulls: false)),
                    MerBufType.Int64 => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<long>(v, allowNulls: false)),
                    MerBufType.UInt64 => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<ulong>(v, allowNulls: false)),
                    MerBufType.Float32 => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<float>(v, allowNulls: false)),
                    MerBufType.Float64 => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<double>(v, allowNulls: false)),
                    MerBufType.Guid => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<Guid>(v, allowNulls: false)),
                    MerBufType.Decimal => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<decimal>(v, allowNulls: false)),
                    MerBufType.DateTime => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<DateTime>(v, allowNulls: false)),
                    MerBufType.DateTimeOffset => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<DateTimeOffset>(v, allowNulls: false)),
                    MerBufType.TimeSpan => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<TimeSpan>(v, allowNulls: false)),
                    MerBufType.Int128 => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<Int128>(v, allowNulls: false)),
                    MerBufType.UInt128 => CreateArrayInternal(definition, value, v => ConvertSequenceToArray<UInt128>(v, allowNulls: false)),
                    _ => throw new NotSupportedException($"MerBuf array serialization is not supported for type '{definition.Type}' in column '{definition.Name}'.")
                };
            }

            /// <summary>
            /// A null collection becomes a null row, while null strings inside a collection are
            /// kept as null elements.
            /// </summary>
            private static MerBufColumnData CreateStringArray(MerBufColumnDefinition definition, object value)
            {
                if (value == null)
                {
                    return MerBufColumnData.FromArrayStrings(definition, new IEnumerable<string>[] { null });
                }

                var strings = ConvertSequenceToArray<string>(value, allowNulls: true);
                return MerBufColumnData.FromArrayStrings(definition, new IEnumerable<string>[] { strings });
            }

            /// <summary>
            /// Encodes each element as its own nested MerBuf blob using the element schema. A null
            /// collection becomes a null row and null elements become null blobs.
            /// </summary>
            private static MerBufColumnData CreateStructArray(MerBufColumnDefinition definition, object value, Type propertyType, MerBufEntitySchema structSchema, Type structElementType)
            {
                if (structSchema == null)
                {
                    throw new InvalidOperationException($"Column '{definition.Name}' references a struct schema but none was provided.");
                }

                if (value == null)
                {
                    return MerBufColumnData.FromArrayBinary(definition, new IEnumerable<byte[]>[] { null });
                }

                // Strings are rejected here even though they are IEnumerable, so a string is never
                // split into characters.
                if (value is not IEnumerable enumerable || value is string)
                {
                    throw new NotSupportedException($"Unable to convert value of type '{value.GetType().FullName}' to a MerBuf struct array for column '{definition.Name}'.");
                }

                // The element type resolved at plan-build time is preferred; the property type is
                // only inspected when that was unavailable.
                var elementType = structElementType ?? GetCollectionElementType(propertyType);

                if (elementType == null)
                {
                    throw new NotSupportedException($"Unable to determine element type for MerBuf struct array '{definition.Name}'.");
                }

                var values = new System.Collections.Generic.List<byte[]>();

                foreach (var item in enumerable)
                {
                    if (item == null)
                    {
                        values.Add(null);
                        continue;
                    }

                    // When the element type is object, any item is accepted; otherwise an item of
                    // another type throws instead of being coerced.
                    if (elementType != typeof(object) && !elementType.IsInstanceOfType(item))
                    {
                        throw new NotSupportedException($"Unable to convert element of type '{item.GetType().FullName}' to '{elementType.FullName}' for MerBuf struct array '{definition.Name}'.");
                    }

                    var structDocument = MerBufEntitySerializer.WriteSingle(item, structSchema);
                    var bytes = MerBuf.Write(structDocument, StructWriterOptions);
                    values.Add(bytes);
                }

                return MerBufColumnData.FromArrayBinary(definition, new IEnumerable<byte[]>[] { values });
            }

            /// <summary>
            /// Wraps the converted array as the single row of the column; a null source value
            /// yields a null row.
            /// </summary>
            private static MerBufColumnData CreateArrayInternal<T>(MerBufColumnDefinition definition, object value, Func<object, T[]> converter) where T : struct
            {
                var array = converter(value);
                return MerBufColumnData.FromArray(definition, new IEnumerable<T>[] { array });
            }

            /// <summary>
            /// Reads row 0 of a string column. A JToken-compatible member gets parsed JSON, and
            /// other members go through ConvertValueForProperty. For example, "3" into an enum
            /// member becomes the enum value 3, while an enum name such as "Red" throws because it
            /// is parsed as an integer.
            /// </summary>
            private static object ExtractString(MerBufColumnData data, Type propertyType)
            {
                var row = data.GetStringValues();
                var text = row.Length > 0 ? row[0] : null;
                if (text == null)
                {
                    return null;
                }

                if (typeof(JToken).IsAssignableFrom(propertyType))
                {
                    return JToken.Parse(text);
                }

                return ConvertValueForProperty(propertyType, text);
            }

            /// <summary>
            /// Reads row 0 as bytes and wraps it in the member's byte container type; the array is
            /// wrapped without copying.
            /// </summary>
            private static object ExtractBinary(MerBufColumnData data, Type propertyType)
            {
                var rows = data.GetBinaryValues();
                var bytes = rows.Length > 0 ? rows[0] : null;
                if (bytes == null)
                {
                    return null;
                }

                if (propertyType == typeof(byte[]))
                {
                    return bytes;
                }

                if (propertyType == typeof(ReadOnlyMemory<byte>))
                {
                    return new ReadOnlyMemory<byte>(bytes);
                }

                if (propertyType == typeof(ArraySegment<byte>))
                {
                    return new ArraySegment<byte>(bytes);
                }

                // Any other member type is handed to ConvertValueForProperty with the raw byte
                // array.
                return ConvertValueForProperty(propertyType, bytes);
            }

            /// <summary>
            /// Reads row 0 as an embedded MerBuf document and rebuilds the nested object with the
            /// struct schema through ReadSingle. A null cell yields null.
            /// </summary>
            private static object ExtractStruct(MerBufColumnData data, Type propertyType, MerBufColumnDefinition definition, MerBufEntitySchema structSchema)
            {
                if (structSchema == null)
                {
                    throw new InvalidOperationException($"Column '{definition.Name}' references a struct schema but none was registered.");
                }

                var rows = data.GetBinaryValues();
                var bytes = rows.Length > 0 ? rows[0] : null;
                if (bytes == null)
                {
                    return null;
                }

                // The blob carries its own schema section, written with StructWriterOptions, so it
                // can be read without outside metadata.
                var document = MerBuf.Read(bytes);
                return DeserializeStructValue(propertyType, document, structSchema);
            }

            /// <summary>
            /// Dispatches array columns to ConvertCollection with the values typed by column type.
            /// This mirrors CreateArray, including Enum being read as int values.
            /// </summary>
            private static object ExtractArray(MerBufColumnDefinition definition, MerBufColumnData data, Type propertyType, MerBufEntitySchema elementStructSchema, Type structElementType)
            {
                return definition.Type switch
                {
                    MerBufType.Struct => ExtractStructArray(definition, data, propertyType, elementStructSchema, structElementType),
                    MerBufType.String => ConvertCollection(propertyType, data.GetStringArrayValues()),
                    MerBufType.Bool => ConvertCollection(propertyType, data.GetArrayValues<bool>()),
                    MerBufType.Int8 => ConvertCollection(propertyType, data.GetArrayValues<sbyte>()),
                    MerBufType.UInt8 => ConvertCollection(propertyType, data.GetArrayValues<byte>()),
                    MerBufType.Int16 => ConvertCollection(propertyType, data.GetArrayValues<short>()),
                    MerBufType.UInt16 => ConvertCollection(propertyType, data.GetArrayValues<ushort>()),
                    MerBufType.Int32 => ConvertCollection(propertyType, data.GetArrayValues<int>()),
                    MerBufType.Enum => ConvertCollection(propertyType, data.GetArrayValues<int>()),
                    MerBufType.UInt32 => ConvertCollection(propertyType, data.GetArrayValues<uint>()),
                    MerBufType.Int64 => ConvertCollection(propertyType, data.GetArrayValues<long>()),
                    MerBufType.UInt64 => ConvertCollection(propertyType, data.GetArrayValues<ulong>()),
                    MerBufType.Float32 => ConvertCollection(propertyType, data.GetArrayValues<float>()),
                    MerBufType.Float64 => ConvertCollection(propertyType, data.GetArrayValues<double>()),
                    MerBufType.Guid => ConvertCollection(propertyType, data.GetArrayValues<Guid>()),
                    MerBufType.Decimal => ConvertCollection(propertyType, data.GetArrayValues<decimal>()),
                    MerBufType.DateTime => ConvertCollection(propertyType, data.GetArrayValues<DateTime>()),
                    MerBufType.DateTimeOffset => ConvertCollection(propertyType, data.GetArrayValues<DateTimeOffset>()),
                    MerBufType.TimeSpan => ConvertCollection(propertyType, data.GetArrayValues<TimeSpan>()),
                    MerBufType.Int128 => ConvertCollection(propertyType, data.GetArrayValues<Int128>()),
                    MerBufType.UInt128 => ConvertCollection(propertyType, data.GetArrayValues<UInt128>()),
                    _ => throw new NotSupportedException($"MerBuf array deserialization is not supported for type '{definition.Type}' in column '{definition.Name}'.")
                };
            }

            /// <summary>
            /// Decodes each blob in row 0 into an element object and then shapes the list to the
            /// member's collection type. Null blobs stay null elements, and a missing or null row
            /// yields null.
            /// </summary>
            private static object ExtractStructArray(MerBufColumnDefinition definition, MerBufColumnData data, Type propertyType, MerBufEntitySchema structSchema, Type structElementType)
            {
                if (structSchema == null)
                {
                    throw new InvalidOperationException($"Column '{definition.Name}' references a struct schema but none was registered.");
                }

                var rows = data.GetBinaryArrayValues();
                if (rows == null || rows.Count == 0)
                {
                    return null;
                }

                var values = rows[0];
                if (values == null)
                {
                    return null;
                }

                // The same element-type resolution as on the write side, so both directions agree
                // on the element type.
                var elementType = structElementType ?? GetCollectionElementType(propertyType);

                if (elementType == null)
                {
                    throw new NotSupportedException($"Unable to determine element type for MerBuf struct array '{definition.Name}'.");
                }

                var converted = new System.Collections.Generic.List<object>();

                foreach (var entry in values)
                {
                    if (entry == null)
                    {
                        converted.Add(null);
                        continue;
                    }

                    var document = MerBuf.Read(entry);
                    // Each element is materialized through ReadSingle<T> with the element type, so
                    // that type must be a class.
                    var value = DeserializeStructValue(elementType, document, structSchema);
                    converted.Add(value);
                }

                return ConvertStructCollection(propertyType, converted, elementType);
            }

            /// <summary>
            /// Shapes the T[] from row 0 into the member's type. Chunked arrays get the raw array,
            /// and array members must have exactly element type T. Other members get a fresh list
            /// or the array itself. For example, an IReadOnlyList&lt;int&gt; member receives a
            /// List&lt;int&gt;.
            /// </summary>
            private static object ConvertCollection<T>(Type propertyType, IReadOnlyList<T[]> rows)
            {
                if (rows == null || rows.Count == 0)
                {
                    return null;
                }

                var array = rows[0];
                if (array == null)
                {
                    return null;
                }

                var materialised = array.ToArray();

                // The raw array is enough because TryAssignChunkedArrayProperty converts it and
                // loads it into the existing instance.
                if (IsChunkedArrayPropertyType(propertyType, out _))
                {
                    return materialised;
                }

                // No widening happens for array members: an int column cannot fill a long[]
                // member.
                if (propertyType.IsArray)
                {
                    var elementType = propertyType.GetElementType();
                    if (elementType != typeof(T))
                    {
                        throw new NotSupportedException($"Cannot assign MerBuf array with element type '{typeof(T).Name}' to array property of type '{elementType!.Name}'.");
                    }

                    var typed = Array.CreateInstance(elementType!, materialised.Length);
                    Array.Copy(materialised, typed, materialised.Length);
                    return typed;
                }

                // A concrete generic list with element type T is created through its parameterless
                // constructor and filled; an interface type here would fail in Activator.
                if (IsGenericList(propertyType, out var listElement) && listElement == typeof(T))
                {
                    var list = (IList)Activator.CreateInstance(propertyType)!;
                    foreach (var item in materialised)
                    {
                        list.Add(item);
                    }

                    return list;
                }

                // Interfaces that List<T> implements, such as IList<T>, ICollection<T> or
                // IEnumerable<T>, receive a List<T>.
                if (propertyType.IsAssignableFrom(typeof(System.Collections.Generic.List<T>)))
                {
                    return materialised.ToList();
                }

                if (propertyType.IsAssignableFrom(typeof(T[])))
                {
                    return materialised;
                }

                // A member type that itself implements IEnumerable<T>, such as an ArrayProperty
                // wrapper, receives the raw T[]. TryAssignArrayProperty then consumes it before
                // any setter runs.
                if (typeof(System.Collections.Generic.IEnumerable<T>).IsAssignableFrom(propertyType))
                {
                    return materialised;
                }

                throw new NotSupportedException($"Unable to assign MerBuf array to property type '{propertyType.FullName}'.");
            }

            /// <summary>
            /// Shapes decoded struct elements into the member's type: a typed array, the member's
            /// own generic list type, or a List of the element type. Otherwise it falls back to the
            /// List&lt;object&gt; of decoded elements.
            /// </summary>
            private static object ConvertStructCollection(Type propertyType, IReadOnlyList<object> values, Type elementType)
            {
                if (propertyType.IsArray)
                {
                    var array = Array.CreateInstance(elementType, values.Count);
                    for (var i = 0; i < values.Count; i++)
                    {
                        array.SetValue(values[i], i);
                    }

                    return array;
                }

                // The member's list element type only has to accept the decoded element type, so
                // an IList of a base type can hold derived elements.
                if (IsGenericList(propertyType, out var listElement) && listElement.IsAssignableFrom(elementType))
                {
                    var list = (IList)Activator.CreateInstance(propertyType)!;
                    foreach (var item in values)
                    {
                        list.Add(item);
                    }

                    return list;
                }

                var listType = typeof(System.Collections.Generic.List<>).MakeGenericType(elementType);
                if (propertyType.IsAssignableFrom(listType))
                {
                    var list = (IList)Activator.CreateInstance(listType)!;
                    foreach (var item in values)
                    {
                        list.Add(item);
                    }

                    return list;
                }

                // This branch is reached only for a member typed IEnumerable or object, which then
                // receives the List<object> itself.
                if (propertyType.IsAssignableFrom(typeof(IEnumerable)))
                {
                    return values;
                }

                throw new NotSupportedException($"Unable to assign MerBuf struct array to property type '{propertyType.FullName}'.");
            }

            /// <summary>
            /// Calls the public generic ReadSingle with targetType through reflection, so nested
            /// decoding reuses the cached plans. The lookup runs on every call, and T's class
            /// constraint makes MakeGenericMethod reject value types.
            /// </summary>
            private static object DeserializeStructValue(Type targetType, MerBufDocument document, MerBufEntitySchema schema)
            {
                var method = typeof(MerBufEntitySerializer)
                    .GetMethods(BindingFlags.Static | BindingFlags.Public)
                    .First(m => m.Name == nameof(ReadSingle) && m.IsGenericMethodDefinition && m.GetParameters().Length == 2);

                var generic = method.MakeGenericMethod(targetType);
                return generic.Invoke(null, new object[] { document, schema });
            }

            /// <summary>
            /// Converts a decoded value to the member's type and rewraps it for Nullable&lt;T&gt;
            /// members. Enums go through Int32, and Guid, date and time types get their own
            /// parsing. Int128 types are converted through their string form, and everything else
            /// uses invariant-culture Convert.
            /// </summary>
            private static object ConvertValueForProperty(Type propertyType, object value)
            {
                if (value == null)
                {
                    return null;
                }

                // A long? member is handled as long, and the result is wrapped again at the end.
                var underlying = Nullable.GetUnderlyingType(propertyType);
                var targetType = underlying ?? propertyType;

                if (targetType.IsEnum)
                {
                    // Every enum goes through Int32, so an enum value outside the Int32 range
                    // throws OverflowException.
                    var underlyingInteger = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    return Enum.ToObject(targetType, underlyingInteger);
                }

                if (targetType == typeof(string))
                {
                    return value.ToString();
                }

                if (targetType == typeof(Guid))
                {
                    // Non-string, non-Guid values are converted to text and parsed by the Guid
                    // string constructor.
                    return value is Guid g ? g : (value is string s ? Guid.Parse(s) : new Guid(Convert.ToString(value, CultureInfo.InvariantCulture)!));
                }

                if (targetType == typeof(DateTimeOffset))
                {
                    // new DateTimeOffset(DateTime) takes the offset from the DateTime's Kind,
                    // using the local offset for Local and Unspecified values.
                    return value is DateTimeOffset dto ? dto : (value is DateTime dt ? new DateTimeOffset(dt) : (value is string s ? DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : new DateTimeOffset(Convert.ToDateTime(value, CultureInfo.InvariantCulture))));
                }

                if (targetType == typeof(DateTime))
                {
                    return value is DateTime dt ? dt : (value is DateTimeOffset dto ? dto.DateTime : (value is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : Convert.ToDateTime(value, CultureInfo.InvariantCulture)));
                }

                if (targetType == typeof(TimeSpan))
                {
                    // Numeric values are read as ticks, so 10000000 becomes one second.
                    return value is TimeSpan ts ? ts : (value is string s ? TimeSpan.Parse(s, CultureInfo.InvariantCulture) : TimeSpan.FromTicks(Convert.ToInt64(value, CultureInfo.InvariantCulture)));
                }

                object converted;

                if (targetType == typeof(decimal))
                {
                    converted = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                }
                else if (targetType == typeof(double))
                {
                    converted = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                }
                else if (targetType == typeof(float))
                {
                    converted = Convert.ToSingle(value, CultureInfo.InvariantCulture);
                }
                else if (targetType == typeof(long))
                {
                    converted = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                }
                else if (targetType == typeof(int))
                {
                    converted = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
                else if (targetType == typeof(short))
                {
                    converted = Convert.ToInt16(value, CultureInfo.InvariantCulture);
                }
                else if (targetType == typeof(byte))
                {
                    converted = Convert.ToByte(value, CultureInfo.InvariantCulture);
                }
                else if (targetType == typeof(bool))
                {
                    converted = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                }
                else if (targetType == typeof(Int128))
                {
                    converted = ConvertToInt128(value);
                }
                else if (targetType == typeof(UInt128))
                {
                    converted = ConvertToUInt128(value);
                }
                else
                {
                    converted = Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
                }

                if (underlying != null)
                {
                    // For a Nullable<T> member the converted value is passed to the nullable
                    // type's constructor; the boxed result is the plain underlying value.
                    return Activator.CreateInstance(propertyType, converted);
                }

                return converted;
            }

            /// <summary>
            /// Reads row 0 as a nullable T. A member that allows null gets the value or null. A
            /// non-nullable member gets the value and throws when the row is missing or null.
            /// </summary>
            private static object ExtractFixed<T>(MerBufColumnData data, Type propertyType, MerBufColumnDefinition definition) where T : struct
            {
                var nullables = data.GetNullableValues<T>();

                if (AllowsNull(definition, propertyType))
                {
                    T? value = nullables.Length > 0 ? nullables[0] : null;
                    return ConvertValueForProperty(propertyType, value);
                }

                if (nullables.Length == 0 || !nullables[0].HasValue)
                {
                    throw new InvalidOperationException($"Column '{definition.Name}' does not contain non-nullable {typeof(T).Name} values.");
                }

                return ConvertValueForProperty(propertyType, nullables[0]!.Value);
            }

            /// <summary>
            /// Null is allowed when the column definition carries the Nullable option, when the
            /// member is a reference type, or when it is Nullable&lt;T&gt;. Only a plain value-type
            /// member in a non-Nullable column is strict.
            /// </summary>
            private static bool AllowsNull(MerBufColumnDefinition definition, Type propertyType)
            {
                if ((definition.Options & MerBufColumnOptions.Nullable) != 0)
                {
                    return true;
                }

                if (!propertyType.IsValueType)
                {
                    return true;
                }

                return Nullable.GetUnderlyingType(propertyType) != null;
            }

            /// <summary>
            /// True for any generic type that implements the non-generic IList, which is how
            /// List&lt;T&gt;-like members are recognized; the first generic argument is taken as
            /// the element type.
            /// </summary>
            private static bool IsGenericList(Type type, out Type elementType)
            {
                if (type.IsGenericType && typeof(IList).IsAssignableFrom(type))
                {
                    elementType = type.GetGenericArguments()[0];
                    return true;
                }

                elementType = typeof(object);
                return false;
            }

            /// <summary>
            /// Converts a collection value to T[]. A T[] is returned unchanged when nulls are
            /// allowed or none occur. Other lists and enumerables are first snapshotted, then
            /// converted element by element. A null value returns null, and a non-enumerable value
            /// throws.
            /// </summary>
            private static T[] ConvertSequenceToArray<T>(object value, bool allowNulls = false)
            {
                if (value == null)
                {
                    return null;
                }

                if (value is T[] typedArray)
                {
                    // For non-nullable value types no element can be null, so such arrays always
                    // take the fast path.
                    var hasNullElement = typedArray.Any(item => item == null);
                    if (allowNulls || !hasNullElement)
                    {
                        return (T[])(Array)typedArray;
                    }
                }

                // IList is checked before IEnumerable so that indexed copying is used where
                // available.
                if (value is IList list)
                {
                    var snapshot = SnapshotList(list);
                    return ConvertListToArray<T>(snapshot, allowNulls);
                }

                if (value is IEnumerable enumerable)
                {
                    var snapshot = SnapshotEnumerable(enumerable);
                    return ConvertListToArray<T>(snapshot, allowNulls);
                }

                throw new NotSupportedException($"Unable to convert value of type '{value.GetType().FullName}' to a MerBuf array.");
            }

            /// <summary>
            /// Copies a list by index up to its starting count. It stops early instead of failing
            /// if the list shrinks during the copy, so the result holds at most the original count
            /// of items.
            /// </summary>
            private static System.Collections.Generic.List<object> SnapshotList(IList list)
            {
                var snapshot = new System.Collections.Generic.List<object>(list.Count);
                var cachedCount = list.Count;

                for (var index = 0; index < cachedCount; index++)
                {
                    // The live count is checked on each pass as well as the cached one, so items
                    // removed elsewhere end the copy cleanly.
                    if (index >= list.Count)
                    {
                        break;
                    }

                    try
                    {
                        snapshot.Add(list[index]);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        break;
                    }
                }

                return snapshot;
            }

            /// <summary>
            /// Copies an ICollection in one CopyTo call, under its SyncRoot when it reports itself
            /// synchronized. If CopyTo throws for any reason, it falls back to enumeration.
            /// </summary>
            private static System.Collections.Generic.List<object> SnapshotEnumerable(IEnumerable enumerable)
            {
                if (enumerable is ICollection collection)
                {
                    // The buffer is sized from Count before the copy; if the collection grows in
                    // between, CopyTo throws and the enumeration fallback is used.
                    var copy = new object[collection.Count];
                    try
                    {
                        if (collection.IsSynchronized)
                        {
                            lock (collection.SyncRoot)
                            {
                                collection.CopyTo(copy, 0);
                            }
                        }
                        else
                        {
                            collection.CopyTo(copy, 0);
                        }

                        return new System.Collections.Generic.List<object>(copy);
                    }
                    catch
                    {
                        return SnapshotEnumerableWithRetry(enumerable);
                    }
                }

                return SnapshotEnumerableWithRetry(enumerable);
            }

            /// <summary>
            /// Enumerates into a fresh list. Only an InvalidOperationException on the first attempt
            /// is retried; on the second attempt the exception passes through the filter and
            /// propagates.
            /// </summary>
            private static System.Collections.Generic.List<object> SnapshotEnumerableWithRetry(IEnumerable enumerable)
            {
                const int maxAttempts = 2;

                for (var attempt = 0; attempt < maxAttempts; attempt++)
                {
                    var snapshot = new System.Collections.Generic.List<object>();
                    try
                    {
                        foreach (var item in enumerable)
                        {
                            snapshot.Add(item);
                        }

                        return snapshot;
                    }
                    catch (InvalidOperationException) when (attempt < maxAttempts - 1)
                    {
                        // enumerable changed during snapshot, retry once
                        continue;
                    }
                }

                return new System.Collections.Generic.List<object>();
            }

            /// <summary>
            /// Converts each snapshot item to T with ConvertValueForProperty, so an int 5 becomes
            /// 5L for a long array. A null becomes default(T) when nulls are allowed and throws
            /// otherwise.
            /// </summary>
            private static T[] ConvertListToArray<T>(System.Collections.Generic.List<object> items, bool allowNulls)
            {
                var result = new System.Collections.Generic.List<T>(items.Count);

                foreach (var item in items)
                {
                    if (item == null)
                    {
                        if (!allowNulls)
                        {
                            throw new NotSupportedException($"Null values in MerBuf arrays are not currently supported for value types.");
                        }

                        result.Add(default);
                        continue;
                    }

                    result.Add((T)ConvertValueForProperty(typeof(T), item));
                }

                return result.ToArray();
            }

            /// <summary>
            /// Each scalar converter below passes its own type through unchanged and parses strings
            /// with the invariant culture. Anything else goes through Convert, and each nullable
            /// twin maps null to null before calling the non-nullable form.
            /// </summary>
            private static bool ConvertToBool(object value) => value switch
            {
                bool b => b,
                string s => bool.Parse(s),
                _ => Convert.ToBoolean(value, CultureInfo.InvariantCulture)
            };

            private static bool? ConvertToNullableBool(object value) => value == null ? null : ConvertToBool(value);

            private static sbyte ConvertToSByte(object value) => value switch
            {
                sbyte b => b,
                string s => sbyte.Parse(s, CultureInfo.InvariantCulture),
                _ => Convert.ToSByte(value, CultureInfo.InvariantCulture)
            };

            private static sbyte? ConvertToNullableSByte(object value) => value == null ? null : ConvertToSByte(value);

            private static byte ConvertToByte(object value) => value switch
            {
                byte b => b,
                string s => byte.Parse(s, CultureInfo.InvariantCulture),
                _ => Convert.ToByte(value, CultureInfo.InvariantCulture)
            };

            private static byte? ConvertToNullableByte(object value) => value == null ? null : ConvertToByte(value);

            private static short ConvertToInt16(object value) => value switch
            {
                short s => s,
                string str => short.Parse(str, CultureInfo.InvariantCulture),
                _ => Convert.ToInt16(value, CultureInfo.InvariantCulture)
            };

            private static short? ConvertToNullableInt16(object value) => value == null ? null : ConvertToInt16(value);

            private static ushort ConvertToUInt16(object value) => value switch
            {
                ushort u => u,
                string s => ushort.Parse(s, CultureInfo.InvariantCulture),
                _ => Convert.ToUInt16(value, CultureInfo.InvariantCulture)
            };

            private static ushort? ConvertToNullableUInt16(object value) => value == null ? null : ConvertToUInt16(value);

            /// <summary>
            /// Besides numbers and strings this accepts Enum values, which is why Enum columns
            /// reuse it.
            /// </summary>
            private static int ConvertToInt32(object value) => value switch
            {
                int i => i,
                string s => int.Parse(s, CultureInfo.InvariantCulture),
                Enum e => Convert.ToInt32(e),
                _ => Convert.ToInt32(value, CultureInfo.InvariantCulture)
            };

            private static int? ConvertToNullableInt32(object value) => value == null ? null : ConvertToInt32(value);

            private static uint ConvertToUInt32(object value) => value switch
            {
                uint u => u,
                string s => uint.Parse(s, CultureInfo.InvariantCulture),
                _ => Convert.ToUInt32(value, CultureInfo.InvariantCulture)
            };

            private static uint? ConvertToNullableUInt32(object value) => value == null ? null : ConvertToUInt32(value);

            /// <summary>
            /// Also unwraps Enum values, like the Int32 converter.
            /// </summary>
            private static long ConvertToInt64(object value) => value switch
            {
                long l => l,
                string s => long.Parse(s, CultureInfo.InvariantCulture),
                Enum e => Convert.ToInt64(e),
                _ => Convert.ToInt64(value, CultureInfo.InvariantCulture)
            };

            private static long? ConvertToNullableInt64(object value) => value == null ? null : ConvertToInt64(value);

            private static ulong ConvertToUInt64(object value) => value switch
            {
                ulong u => u,
                string s => ulong.Parse(s, CultureInfo.InvariantCulture),
                _ => Convert.ToUInt64(value, CultureInfo.InvariantCulture)
            };

            private static ulong? ConvertToNullableUInt64(object value) => value == null ? null : ConvertToUInt64(value);

            private static float ConvertToSingle(object value) => value switch
            {
                float f => f,
                string s => float.Parse(s, CultureInfo.InvariantCulture),
                _ => Convert.ToSingle(value, CultureInfo.InvariantCulture)
            };

            private static float? ConvertToNullableSingle(object value) => value == null ? null : ConvertToSingle(value);

            private static double ConvertToDouble(object value) => value switch
            {
                double d => d,
                string s => double.Parse(s, CultureInfo.InvariantCulture),
                _ => Convert.ToDouble(value, CultureInfo.InvariantCulture)
            };

            private static double? ConvertToNullableDouble(object value) => value == null ? null : ConvertToDouble(value);

            /// <summary>
            /// Values that are neither Guid nor string are converted to text and parsed, so only a
            /// value whose text is a valid Guid succeeds.
            /// </summary>
            private static Guid ConvertToGuid(object value) => value switch
            {
                Guid g => g,
                string s => Guid.Parse(s),
                _ => new Guid(Convert.ToString(value, CultureInfo.InvariantCulture)!)
            };

            private static Guid? ConvertToNullableGuid(object value) => value == null ? null : ConvertToGuid(value);

            private static decimal ConvertToDecimal(object value) => value switch
            {
                decimal m => m,
                string s => decimal.Parse(s, CultureInfo.InvariantCulture),
                _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture)
            };

            private static decimal? ConvertToNullableDecimal(object value) => value == null ? null : ConvertToDecimal(value);

            /// <summary>
            /// A DateTimeOffset keeps only its clock time, without offset, and strings are parsed
            /// in round-trip style so ISO text keeps its Kind.
            /// </summary>
            private static DateTime ConvertToDateTime(object value) => value switch
            {
                DateTime dt => dt,
                DateTimeOffset dto => dto.DateTime,
                string s => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                _ => Convert.ToDateTime(value, CultureInfo.InvariantCulture)
            };

            private static DateTime? ConvertToNullableDateTime(object value) => value == null ? null : ConvertToDateTime(value);

            /// <summary>
            /// A DateTime is converted with the offset implied by its Kind.
            /// </summary>
            private static DateTimeOffset ConvertToDateTimeOffset(object value) => value switch
            {
                DateTimeOffset dto => dto,
                DateTime dt => new DateTimeOffset(dt),
                string s => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                _ => new DateTimeOffset(Convert.ToDateTime(value, CultureInfo.InvariantCulture))
            };

            private static DateTimeOffset? ConvertToNullableDateTimeOffset(object value) => value == null ? null : ConvertToDateTimeOffset(value);

            /// <summary>
            /// Non-string numbers are read as ticks, matching ConvertValueForProperty.
            /// </summary>
            private static TimeSpan ConvertToTimeSpan(object value) => value switch
            {
                TimeSpan ts => ts,
                string s => TimeSpan.Parse(s, CultureInfo.InvariantCulture),
                _ => TimeSpan.FromTicks(Convert.ToInt64(value, CultureInfo.InvariantCulture))
            };

            private static TimeSpan? ConvertToNullableTimeSpan(object value) => value == null ? null : ConvertToTimeSpan(value);

            /// <summary>
            /// Other values go through their invariant string form, so a long 42 becomes "42" and
            /// parses to 42; a value with a fraction such as 1.5 fails to parse.
            /// </summary>
            private static Int128 ConvertToInt128(object value) => value switch
            {
                Int128 i128 => i128,
                string s => Int128.Parse(s, CultureInfo.InvariantCulture),
                _ => Int128.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture)
            };

            private static Int128? ConvertToNullableInt128(object value) => value == null ? null : ConvertToInt128(value);

            private static UInt128 ConvertToUInt128(object value) => value switch
            {
                UInt128 u128 => u128,
                string s => UInt128.Parse(s, CultureInfo.InvariantCulture),
                _ => UInt128.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture)
            };

            private static UInt128? ConvertToNullableUInt128(object value) => value == null ? null : ConvertToUInt128(value);
        }
    }
}
