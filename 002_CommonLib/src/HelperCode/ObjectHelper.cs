using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;

//from :: https://stackoverflow.com/a/4269232
namespace CommonLib.HelperCode
{
    public static class ObjectHelper
    {
        [ThreadStatic] private static Dictionary<object, object> copiedObjects;
        public static bool CopyPropertiesTo<T, TU>(this T source, TU dest)
        {
            bool retVal = false;
            var sourceProps = typeof(T).GetProperties().Where(x => x.CanRead).ToList();
            var destProps = typeof(TU).GetProperties()
                    .Where(x => x.CanWrite)
                    .ToList();

            foreach (var sourceProp in sourceProps)
            {
                if (destProps.Any(x => x.Name == sourceProp.Name))
                {
                    var p = destProps.First(x => x.Name == sourceProp.Name);
                    if (p.CanWrite)
                    {
                        try
                        {
                            p.SetValue(dest, sourceProp.GetValue(source, null), null);
                        }
                        catch
                        {
                            retVal = true;
                        }
                    }
                }
            }
            return retVal;
        }

        public static void ClearDependencyProperty(Type type, Action<DependencyProperty, object> SetValue)
        {
            type?.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)
                ?.Where(p => p.FieldType.Equals(typeof(DependencyProperty)))
                ?.Select(fieldInfo => (DependencyProperty)fieldInfo.GetValue(null))
                ?.ToList()
                ?.ForEach(dependencyProperty =>
                {
                    if (!dependencyProperty.ReadOnly)
                    {
                        try
                        {
                            SetValue(dependencyProperty, null);
                        }
                        catch
                        {
                        }
                    }
                });
        }

        /// <summary>
        /// use BinaryFormatter to copy object and hold class of copied object
        /// must be copying the highest level object type so that all
        /// serializable objects kept as-is and others (like printer-information) get set to null
        /// </summary>
        /// <typeparam name="T">object to copy; ensure sufficient high-level to copy class-type</typeparam>
        /// <param name="objectToCopy">object to copy</param>
        /// <returns>copied object of same class as input</returns>
        public static T DeepCopyBySerializing<T>(this T objectToCopy) where T : ISerializable
        {
            if (objectToCopy == null)
                throw new ArgumentNullException("objectToCopy");

            return (T)deepCopyBySerializing(objectToCopy);
        }

        /// <summary>
        /// perform recursive copying of serialized objects so that all get copied
        /// these objects now all will be correct copied objects
        /// point at other copied objects rather than the original objects
        /// </summary>
        /// <param name="objectToCopy">object to recursively copy and keep the class type</param>
        /// <returns>copied object of same class as input</returns>
        private static object deepCopyBySerializing(object objectToCopy)
        {
            // .NET 10 has BinaryFormatter only from the System.Runtime.Serialization.Formatters package, and only with this switch on.
            AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
            using (MemoryStream outputMemoryStream = new MemoryStream())
            {
                BinaryFormatter binaryFormatter = new BinaryFormatter();
                binaryFormatter.Serialize(outputMemoryStream, objectToCopy);

                outputMemoryStream.Seek(0, SeekOrigin.Begin);
                return binaryFormatter.Deserialize(outputMemoryStream);
            }
        }

        /// <summary>
        /// Copy an object using Reflection
        /// </summary>
        /// <typeparam name="T">object type to copy</typeparam>
        /// <param name="objectToCopy">object to copy</param>
        /// <returns>copied object</returns>
        public static T DeepCopyByReflection<T>(T objectToCopy)
        {
            if (objectToCopy == null)
                throw new ArgumentNullException("Object is null");

            var previousCopies = copiedObjects;
            copiedObjects = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            try
            {
                return (T)deepCopyByReflection(objectToCopy);
            }
            finally
            {
                copiedObjects = previousCopies;
            }
        }

        /// <summary>
        /// Copies object using Reflection
        /// </summary>
        /// <param name="objectToCopy">object to copy</param>
        /// <returns>copy of objectToCopy</returns>
        private static object deepCopyByReflection(object objectToCopy)
        {
            if (objectToCopy == null)
                return null;
            //http://stackoverflow.com/a/10729067

            Type type = objectToCopy.GetType();

            if (copiedObjects.TryGetValue(objectToCopy, out object existing))
                return existing;

            if (type.IsPrimitive || type.IsEnum || type == typeof(string))
                return objectToCopy;

            else if (type.IsArray)
            {
                Type elemType = type.GetElementType();
                Array array = (objectToCopy as Array);
                Array copied = Array.CreateInstance(elemType, array.Length);
                copiedObjects[objectToCopy] = copied;
                for (int i = 0; i < array.Length; i++)
                {
                    copied.SetValue(deepCopyByReflection(array.GetValue(i)), i);
                }
                return copied;
            }
            else if (type.IsClass || type.IsValueType)
            {
                object copied = Activator.CreateInstance(objectToCopy.GetType());
                copiedObjects[objectToCopy] = copied;

                for (Type current = type; current != null; current = current.BaseType)
                foreach (FieldInfo field in current.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(objectToCopy) is { } t)
                    {
                        field.SetValue(copied, deepCopyByReflection(t));
                    }
                }
                return copied;
            }

            throw new ArgumentException("The object is unknown type");
        }
    }
}
