/*
 * Persists selected property values of objects in one process-wide dictionary that is mirrored to
 * a JSON file. Keys are the object's runtime type name, or a caller-given prefix, then a colon and
 * the property name. Saving reads every public property marked [Cache] and rewrites the whole
 * file. Restoring walks the same properties in Order, converts each stored value back to the
 * property's type and uses the attribute's default when the entry is missing, blank for an enum or
 * unusable. The static constructor loads the file once, and each change of CacheFileLocation
 * reloads it, replacing the dictionary; getValAsType is the single conversion point for restores,
 * default checks and typed reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Media;
using static CommonLib.HelperCode.FileHelpers;
using CommonLib;
using Newtonsoft.Json;
using NGettext.Wpf;

namespace CommonLib.HelperCode
{
    public static class CacheUtil
    {
        /// <summary>
        /// A relative path, so it resolves against the process's current directory on each read and
        /// write.
        /// </summary>
        private static string _cacheFileLocation = "./PropertyCache";

        static CacheUtil()
        {
            // Field initializers run before this body, so Cache already holds an empty dictionary,
            // which stays if the file is missing or unreadable.
            tryLoadCacheFromDisk(CacheFileLocation);
        }

        public static string CacheFileLocation
        {
            get => _cacheFileLocation;
            set
            {
                // If the new file is missing or can't be parsed, the entries already in memory are
                // kept, and the next save writes them to the new path.
                _cacheFileLocation = value;
                tryLoadCacheFromDisk(CacheFileLocation);
            }
        }


        #region Public Methods
        /// <summary>
        /// Saves the cachable values from the given object forever
        /// </summary>
        /// <param name="value">An object that has one or more properties with a [Cache] attribute</param>
        public static void CacheValues(this ICacheable value)
        {
            // T is ICacheable here, but the key prefix comes from GetType(), the runtime type, so
            // it matches what RestoreFromCache looks up.
            SaveCachableValues(value);
        }

        /// <summary>
        ///  Saves the cachable values from the given object into the cache
        /// </summary>
        /// <param name="value">An object that has one or more properties with a [Cache] attribute</param>
        /// <param name="cache">The cache to save the values to</param>
        public static void CacheValues(this ICacheable value, Dictionary<string, object> cache)
        {
            SaveCachableValues(value, value.GetType().ToString(), cache);
        }

        /// <summary>
        ///  Saves the cachable values from the given object into the cache
        /// </summary>
        /// <typeparam name="T">Some type that can be cached</typeparam>
        /// <param name="value">An object that has one or more properties with a [Cache] attribute</param>
        /// <param name="cache">The cache to save the values to</param>
        /// <param name="className">The prefix to use for the key. By default this will be the name of type T using Type.ToString()  </param>
        public static void SaveCachableValues<T>(T value, string className, Dictionary<string, object> cache)
        {
            ExceptionHelper.ThrowIfArgNull(value, "value");
            // GetProperties() returns all public properties, so private members marked [Cache] are
            // never saved.
            var cachableProps = value.GetType().GetProperties();
            foreach (PropertyInfo prop in cachableProps)
            {
                CacheAttribute attribute = prop.GetCustomAttribute<CacheAttribute>();
                if (attribute != null)
                {
                    string key = prop.Name;
                    // Each write locks the dictionary, and saveCacheToDisk takes the same lock
                    // while serializing, so a save never sees a half-made update.
                    lock (cache)
                    {
                        // A property Volume on MyApp.Settings is stored under
                        // "MyApp.Settings:Volume"; the value is stored as the object itself and
                        // turned into JSON only when the file is written.
                        cache.Upsert($"{className}:{key}", prop.GetValue(value));
                    }
                }
            }

            // The whole static dictionary is written after every save, not only the keys just
            // changed.
            saveCacheToDisk(CacheFileLocation, Cache);
        }

        /// <summary>
        ///  Saves the cachable values from the given object into the cache
        /// </summary>
        /// <typeparam name="T">Some type that can be cached</typeparam>
        /// <param name="value">An object that has one or more properties with a [Cache] attribute</param>
        /// <param name="cache">The cache to save the values to</param>
        public static void SaveCachableValues<T>(T value, Dictionary<string, object> cache)
        {
            SaveCachableValues(value, value.GetType().ToString(), cache);
        }

        /// <summary>
        ///  Saves the cachable values from the given object forever
        /// </summary>
        /// <typeparam name="T">Some type that can be cached</typeparam>
        /// <param name="value">An object that has one or more properties with a [Cache] attribute</param>
        public static void SaveCachableValues<T>(T value)
        {
            // Like the extension form, the prefix here is the runtime type name, not typeof(T).
            SaveCachableValues(value, value.GetType().ToString(), Cache);
        }

        /// <summary>
        ///  Saves the cachable values from the given object forever
        /// </summary>
        /// <typeparam name="T">Some type that can be cached</typeparam>
        /// <param name="value">An object that has one or more properties with a [Cache] attribute</param>
        /// <param name="className">The prefix to use for the key. By default this will be the name of type T using Type.ToString()  </param>
        public static void SaveCachableValues<T>(T value, string className)
        {
            SaveCachableValues(value, className, Cache);
        }



        /// <summary>
        /// Populates the cachable parts of a given object from the cached dataset (static).
        /// </summary>
        /// <param name="parent">The object to populate from the static cache. Any object</param>
        public static void RestoreFromCache(this ICacheable parent)
        {
            // The runtime type inside gives the same prefix CacheValues used, so values saved from
            // a derived class restore into that class.
            PopulateFromCache<ICacheable>(parent);
        }

        /// <summary>
        /// Populates the cachable parts of a given object from the cached dataset (static).
        /// </summary>
        /// <param name="parent">The object to populate from the cache</param>
        /// <param name="className">The prefix to use for the key. By default this will be the name of type T using Type.ToString()</param>
        public static void RestoreFromCache(this ICacheable parent, string className)
        {
            // With a custom prefix, saves and restores must pass the same className, or the keys
            // won't match.
            PopulateFromCache<ICacheable>(parent, className, Cache);
        }

        /// <summary>
        /// Populates the cachable parts of a given object from the cached dataset (static). The the cached version of the object is returned.
        /// </summary>
        /// <typeparam name="T">An object that has one or more properties with a [Cache] attribute</typeparam>
        /// <param name="parent">The object to populate from the cache</param>
        /// <returns>The cached version of the object is returned (Always the same reference as the incoming object, parent)</returns>
        public static T PopulateFromCache<T>(T parent) where T : class
        {
            return PopulateFromCache(parent, Cache);
        }

        /// <summary>
        /// Populates the cachable parts of a given object from the cached dataset (static). The the cached version of the object is returned.
        /// </summary>
        /// <typeparam name="T">An object that has one or more properties with a [Cache] attribute</typeparam>
        /// <param name="parent">The object to populate from the cache</param>
        /// <param name="className">The prefix to use for the key. By default this will be the name of type T using Type.ToString()</param>
        /// <returns>The cached version of the object is returned (Always the same reference as the incoming object, parent)</returns>
        public static T PopulateFromCache<T>(T parent, string className) where T : class
        {
            return PopulateFromCache(parent, className, Cache);
        }

        /// <summary>
        /// Populates the cachable parts of a given object from the cached dataset (given). The the cached version of the object is returned.
        /// </summary>
        /// <typeparam name="T">An object that has one or more properties with a [Cache] attribute</typeparam>
        /// <param name="parent">The object to populate from the cache</param>
        /// <param name="cache">The cache source of values</param>
        /// <returns>The cached version of the object is returned (Always the same reference as the incoming object, parent)</returns>
        public static T PopulateFromCache<T>(T parent, Dictionary<string, object> cache) where T : class
        {
            // The null-conditional lets a null parent reach the argument checks below instead of
            // failing here.
            return PopulateFromCache(parent, parent?.GetType().ToString(), cache);
        }

        /// <summary>
        /// Populates the cachable parts of a given object from the given dataset. The cached version of the object is returned.
        /// </summary>
        /// <typeparam name="T">An object that has one or more properties with a [Cache] attribute</typeparam>
        /// <param name="parent">The object to populate from the cache</param>
        /// <param name="className">The prefix to use for the key. By default this will be the name of type T using Type.ToString()</param>
        /// <param name="cache">The cache to restore the values from</param>
        /// <returns>The cached version of the object is returned (Always the same reference as the incoming object, parent)</returns>
        public static T PopulateFromCache<T>(T parent, string className, Dictionary<string, object> cache) where T : class
        {
            // Every public restore path funnels through here, so the static forceUseDefaults
            // switch applies to all of them.
            return populateFromCacheWithIsTestingFlag(parent, className, cache, forceUseDefaults);
        }

        /// <summary>
        /// When true, restores ignore stored entries and apply only the attribute defaults.
        /// </summary>
        internal static bool forceUseDefaults = false;
        internal static T populateFromCacheWithIsTestingFlag<T>(T parent, string className, Dictionary<string, object> cache, bool forceUseDefaults) where T : class
        {
            ExceptionHelper.ThrowIfArgNull(cache, nameof(cache));
            ExceptionHelper.ThrowIfArgNull(parent, nameof(parent));

            if (forceUseDefaults)
                return PopulateWithDefaults(parent);

            bool hasCacheAttribute(PropertyInfo propInfo)
            {
                try
                {
                    return propInfo.GetCustomAttribute<CacheAttribute>() != null;
                }
                catch (Exception ex) when (ex is FileNotFoundException || ex is FileLoadException)
                {
                    // Reading the attribute can fail on some runtimes; such properties are treated as not cached
                    return false;
                }
            }

            // Ascending Order sets smaller numbers first, so a property that depends on another
            // gets a larger Order; properties left at int.MaxValue keep GetProperties' order among
            // themselves because OrderBy is a stable sort.
            IOrderedEnumerable<PropertyInfo> cachableProps = parent?.GetType().GetProperties().Where(hasCacheAttribute).OrderBy(p => p.GetCustomAttribute<CacheAttribute>().Order);
            foreach (PropertyInfo prop in cachableProps)
            {
                CacheAttribute attribute = prop.GetCustomAttribute<CacheAttribute>();

                string key = prop.Name;
                // Built the same way the save side builds its keys: prefix, colon, property name.
                string propName = className + ":" + key;

                try
                {
                    // Tracks whether the stored entry was applied; if not, the attribute default
                    // is tried further down.
                    bool cachedValueCouldBePopulated = false;
                    bool propIsEnum = prop.PropertyType.IsEnum;
                    // A missing key leaves the flag false, so the property gets the attribute
                    // default, or keeps its current value when there is none.
                    if (cache.TryGetValue(propName, out object v))
                    {
                        // A blank string can't be turned into an enum value, so the attribute's default is used instead
                        bool isBlankEnumValue = propIsEnum && v is string s && String.IsNullOrEmpty(s);
                        if (!isBlankEnumValue)
                        {
                            try
                            {
                                tryPopulate(parent, prop, v);
                                cachedValueCouldBePopulated = true;
                            }
                            catch (Exception ex2)
                            {
                                // A failed entry is logged here, and the default further down is
                                // tried instead.
                                logTryPopulateError<T>(propName, ex2);
                            }
                        }
                    }

                    // Cached values of enums that have no member for zero are rejected and the attribute's default is used instead.
                    if (cachedValueCouldBePopulated && propIsEnum)
                    {
                        // A zero is boxed as the enum's underlying type, e.g. a byte zero for a
                        // byte-based enum, because Enum.IsDefined requires the value's type to
                        // match that type.
                        Type enumType = Enum.GetUnderlyingType(prop.PropertyType);

                        if (enumType != null && !Enum.IsDefined(prop.PropertyType, Convert.ChangeType(0, enumType)))
                            cachedValueCouldBePopulated = false;
                    }

                    // A null default means there is none, so the property keeps whatever value it
                    // already had.
                    if (!cachedValueCouldBePopulated && attribute.Value != null)
                        tryPopulate(parent, prop, attribute.Value);

                }
                catch (Exception ex)
                {
                    // Logged for each property, so one bad entry doesn't stop the rest from being
                    // restored.
                    logTryPopulateError<T>(propName, ex);
                }
            }

            // The same reference that was passed in, changed in place.
            return parent;
        }
        /// <summary>
        /// Tell whether a single cached property is its Default value.
        /// </summary>
        /// <typeparam name="K"> A property which is being cached</typeparam>
        /// <param name="parent">Refers to the owner of the property, the class in which the property is defined</param>
        /// <param name="property">The property which is being cached (a lambda expression)</param>
        public static bool IsDefault<K>(this ICacheable parent, Expression<Func<K>> property)
        {
            // Called as settings.IsDefault(() => settings.Volume); the lambda must be a plain
            // property access on a [Cache] property.
            return isDefault<ICacheable, K>(parent, property);
        }

        private static bool isDefault<T, K>(T parent, Expression<Func<K>> property) where T : class
        {
            //Get the property info for the property
            PropertyInfo propertyInfo = ((MemberExpression)property.Body).Member as PropertyInfo;
            // A field access gives a null PropertyInfo and lands here, while any body that isn't a
            // member access fails the cast before this check.
            if (propertyInfo == null)
                throw new ArgumentException("The lambda expression 'property' should point to a valid Property");

            var attribute = propertyInfo.GetCustomAttribute<CacheAttribute>();
            if (attribute == null)
                throw new ArgumentException("This property isn't cached");

            // The lambda is compiled on every call to read the current value.
            var value = property.Compile().Invoke();
            try
            {
                // The default is converted first so that [Cache(100)] on a double compares equal
                // to 100.0; a boxed int never Equals a boxed double.
                var defaultValue = getValAsType(propertyInfo.PropertyType, attribute.Value);
                // A null current value counts as not default, even when the default is null too.
                return value?.Equals(defaultValue) ?? false;
            }
            catch (Exception ex)
            {
                // Conversion failures are tracked and reported as not default, not thrown.
                Telemetry.TrackException(ex);
                return false;
            }
        }

        /// <summary>
        /// Fills all of a given object's cachable properties with their default value (which defined by their properties [Cache(default)] attribute's value)
        /// </summary>
        /// <typeparam name="T">An object that has one or more properties with a Cache[] attribute</typeparam>
        /// <param name="parent">The object to populate with the default values</param>
        /// <returns></returns>
        public static T PopulateWithDefaults<T>(T parent) where T : class
        {
            var cacheTypeOfT = parent?.GetType().ToString();

            // Same selection and order as a restore, but values come only from the attributes, and
            // properties whose default is null are left as they are.
            var cachableProps = parent?.GetType().GetProperties().Where(p => p.GetCustomAttribute<CacheAttribute>() != null).OrderBy(p => p.GetCustomAttribute<CacheAttribute>().Order);
            foreach (var prop in cachableProps)
            {
                var attribute = prop.GetCustomAttribute<CacheAttribute>();
                var key = prop.Name;

                try
                {
                    if (attribute.Value != null)
                        tryPopulate(parent, prop, attribute.Value);
                }
                catch (Exception ex)
                {
                    // Each property is handled on its own, so one failing default doesn't stop the
                    // rest.
                    logTryPopulateError<T>($"{parent.GetType().ToString()}:{prop.Name}", ex);
                }
            }

            return parent;
        }

        /// <summary>
        /// Returns whether any value has been cached
        /// </summary>
        /// <param name="className">The class prefix of keys to check in the static cache</param>
        /// <returns>True if the cache is not empty, false otherwise</returns>
        public static bool HasCached(string className)
        {
            return HasCached(className, Cache);
        }

        /// <summary>
        /// Returns whether any value has been cached
        /// </summary>
        /// <param name="className">The class prefix of keys to check in the given cache</param>
        /// <param name="cache">A dictionary of values to check</param>
        /// <returns>True if any keys in cache begins with className provided [{className}...], false otherwise</returns>
        public static bool HasCached(string className, Dictionary<string, object> cache)
        {
            ExceptionHelper.ThrowIfArgNull(className, nameof(className));
            ExceptionHelper.ThrowIfArgNull(cache, nameof(cache));
            // The trailing colon keeps one type name from matching a longer one, e.g.
            // "App.Settings" does not match "App.SettingsExtra:X".
            return cache.Keys.Any(k => k.StartsWith(className + ":"));
        }

        /// <summary>
        /// Returns whether any value of the specified Generic type has been cached.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="parent"></param>
        /// <returns></returns>
        public static bool HasCached<T>(T parent) where T : class
        {
            // Uses the runtime type name, the same prefix the default save and restore paths use.
            return HasCached(parent?.GetType().ToString(), Cache);
        }

        /// <summary>
        /// Clears the static cache
        /// </summary>
        public static void ClearCache()
        {
            // The empty dictionary is then written out, so the file is emptied to {} too.
            lock (Cache) Cache.Clear();
            saveCacheToDisk(CacheFileLocation, Cache);
        }

        /// <summary>
        /// Gets a cached property value or the default(T) value if it doesn't exist.
        /// </summary>
        /// <typeparam name="T">A property type</typeparam>
        /// <param name="cacheKey">The key of property to get from the static cache</param>
        /// <returns>The found value or default(T)</returns>
        public static T GetCachedValue<T>(string cacheKey)
        {
            return GetCachedValue<T>(cacheKey, Cache);
        }


        /// <summary>
        /// Gets a cached property value or the default(T) value if it doesn't exist.
        /// </summary>
        /// <typeparam name="T">A property type</typeparam>
        /// <param name="cacheKey">The key of property to get from the static cache</param>
        /// <param name="cache">A dictionary of values to check</param>
        /// <returns>The found value or default(T)</returns>
        /// 
        internal static T GetCachedValue<T>(string cacheKey, Dictionary<string, object> cache)
        {
            // Values read from the file come back in JSON's own types, e.g. whole numbers as long,
            // so they are converted, not cast.
            if (cache.TryGetValue(cacheKey, out object val))
            {
                try
                {
                    return (T)getValAsType(typeof(T), val);
                }
                catch (Exception ex)
                {
                    // A failed conversion is logged and falls through to default(T), so callers
                    // can't tell a bad entry from a missing one.
                    logTryPopulateError<T>(cacheKey, ex);
                }
            }

            return default(T);
        }

        /// <summary>
        /// Sets a cached property value
        /// </summary>
        /// <typeparam name="T">A property type</typeparam>
        /// <param name="cacheKey">The key of property to cache to the static cache</param>
        /// <param name="value">The value of the property being cached to the static cache</param>
        public static void SetCachedValue<T>(string cacheKey, T value)
        {
            SetCachedValue(cacheKey, value, Cache);
        }

        /// <summary>
        /// Sets a cached property value
        /// </summary>
        /// <typeparam name="T">A property type</typeparam>
        /// <param name="cacheKey">The key of property to cache to the given cache</param>
        /// <param name="value">The value of the property being cached to the given cache</param>
        /// <param name="cache">A dictionary of values to check</param>
        internal static void SetCachedValue<T>(string cacheKey, T value, Dictionary<string, object> cache)
        {
            // The lock is held only for the update, and the save takes it again while serializing.
            lock (cache)
                cache.Upsert(cacheKey, value);

            // Whichever dictionary was passed is written to the shared file path.
            saveCacheToDisk(CacheFileLocation, cache);
        }
        #endregion

        #region Private Methods
        private static void logTryPopulateError<T>(string cacheKey, Exception ex)
        {
            // Failures while logging are swallowed, so reporting an error can never break a
            // restore.
            try
            {
                // A type mismatch only warns, while other failures are both tracked as exceptions
                // and logged as errors; the whole cache is attached in every case.
                if (ex is ArgumentException)
                {
                    Telemetry.Warn("Unable to restore the given cached value as the type isn't compatible",
                        ("type", typeof(T)), // To see the type we're attempting to populate
                        ("property", cacheKey),
                        ("cache", Cache)
                        );
                    return;
                }

                Telemetry.TrackException(ex, false,
                    ("type", typeof(T)),
                    ("property", cacheKey),
                    ("cache", Cache)
                    );

                Telemetry.Error("Error when populating from cache. This might result in incorrect state!",
                    ("type", typeof(T)), // To see the type we're attempting to populate
                    ("property", cacheKey),
                    ("cache", Cache)
                    );
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaced, not cleared, by tryLoadCacheFromDisk, so code must read the field each time
        /// instead of keeping a reference, and lock(Cache) locks whichever instance is current.
        /// </summary>
        internal static Dictionary<string, object> Cache = new Dictionary<string, object>();
        internal static bool tryLoadCacheFromDisk(string cacheFileLocation)
        {
            if (File.Exists(cacheFileLocation))
            {
                try
                {
                    // Values come back as the JSON library's general types (long, double, string,
                    // or JSON objects and arrays), not the original property types, and
                    // getValAsType converts them on restore; a file holding just null yields an
                    // empty dictionary.
                    Cache = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(cacheFileLocation)) ?? new Dictionary<string, object>();
                    return true;
                }
                catch
                {
                    
                }
            }

            // Reached when the file is missing or can't be read or parsed; Cache is left as it
            // was.
            return false;
        }

        internal static void saveCacheToDisk(string cacheFileLocation, Dictionary<string, object> cache)
        {
            string text = "";
            try
            {
                // The text is made under the lock so it is a consistent snapshot, and the file is
                // written outside the lock to keep it short.
                lock (cache)
                {
                    text = JsonConvert.SerializeObject(cache, Newtonsoft.Json.Formatting.Indented);
                }

                File.WriteAllText(cacheFileLocation, text);
                // WorldSid is the well-known Everyone group, passed on after every write.
                Permissions.GrantAccess(cacheFileLocation, WellKnownSidType.WorldSid);
            }
            catch (InvalidOperationException)
            {
                // This might be thrown if the dictionary is modified while its being serialized, which could happen as our application is multithreaded
            }
            catch (IOException)
            {
                // This can happen when the interface is being shut down and the cache is being saved by another component
            }
            catch (UnauthorizedAccessException ex)
            {
                // Unlike the failures above, lack of permission is rethrown with a translated
                // message naming the file, so it reaches the caller.
                throw new UnauthorizedAccessException(Translation._("Unable to write to {0}. \nPlease delete that file to fix this error.", cacheFileLocation), ex);
            }
        }

        internal static void tryPopulate<T>(T parent, PropertyInfo prop, object val) where T : class
        {
            try
            {
                // A conversion or setter failure is tracked and passed on to the caller, which
                // can then fall back to the default and still populate the other properties.
                val = getValAsType(prop.PropertyType, val);

                prop.SetValue(parent, val);
            }
            catch (Exception ex)
            {
                // We log here and pass it on; the callers catch it so if one fails the other properties can still be populated
                Telemetry.TrackException(ex);
                throw;
            }
        }

        private static object getValAsType(Type propertyType, object val)
        {
            /// Note: while passing a double value such as [Cache(100.0)] may appear innocuos, this value is provided as an object and not a double type in 
            ///       the resulting Default Value field (See <see cref="CacheAttribute"/> and <see cref="isDefault"/>). For this reason, in the line
            ///       <code>
            ///         object value = (object)property.Compile().Invoke();
            ///       </code>
            ///       where attribute.Value holds the const value from the passed [Cache(100.0)], it translated to something like [Cache((object)100.0)] causing
            ///       a "Unboxing Error" because 100.0 is being unboxed as an inappropriate data type farther down.

            if (propertyType.IsEnum)
            {
                // A blank string becomes 0 and so maps to the enum's zero member, e.g. "" gives
                // Mode.Off for an enum Mode { Off, On }.
                if (val is string v && string.IsNullOrWhiteSpace(v))
                    val = 0;

                // Accepts the whole number held in the file, e.g. 1L gives Mode.On, while a
                // non-blank string throws ArgumentException, which logTryPopulateError reports as
                // a type mismatch.
                val = Enum.ToObject(propertyType, val);
            }
            else if (propertyType == typeof(double) && val?.ToString() == "Infinity")
            {
                // Non-finite doubles are held as the strings "Infinity" and "NaN" and are mapped
                // back explicitly here; any other string goes to Convert.ChangeType below.
                val = double.PositiveInfinity;
            }
            else if (propertyType == typeof(double) && val?.ToString() == "NaN")
            {
                val = double.NaN;
            }
            else if (propertyType == typeof(Color) && val != null)
            {
                // Colors are held as text such as "#FFFF0000", which ColorConverter parses back.
                val = (Color)ColorConverter.ConvertFromString(val.ToString());
            }
            else if (propertyType.FullName == "System.RuntimeType" || propertyType.FullName == "System.Type")
            {
                // Types are held by name, and without an assembly-qualified name Type.GetType
                // finds only types in the calling assembly or mscorlib.
                val = val is Type ? val : Type.GetType(val.ToString());
            }
            else
            {

                // Covers primitives and strings, e.g. a stored long 5 becomes int 5 and a double
                // 2.0 becomes float 2; null is accepted only for reference types.
                val = Convert.ChangeType(val, propertyType);
            }

            return val;
        }
        #endregion

    }
}
