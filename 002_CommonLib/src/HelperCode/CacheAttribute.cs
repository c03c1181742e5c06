/*
 * Marks a member for CacheUtil and carries its default value and restore order. Built without
 * arguments, it has a null default, which CacheUtil treats as none, so the member keeps its own
 * value when no usable cached entry exists.
 */
using System;

namespace CommonLib.HelperCode
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class CacheAttribute : Attribute
    {
        private readonly object _value;

        public CacheAttribute() 
        {
            
        }

        /// <summary>
        /// Attribute arguments must be constants, so the default arrives boxed as object; CacheUtil
        /// converts it to the property's type before use.
        /// </summary>
        public CacheAttribute(object defaultValue, int order = int.MaxValue) : this()
        {
            _value = defaultValue;
            Order = order;
        }

        /// <summary>
        /// The order that the value should be populated in. The larger this number is the later it will be populated.
        /// This can be useful if you've got two properties that are dependent on each other.
        /// </summary>
        public int Order { get; } = int.MaxValue;

        /// <summary>
        /// Virtual, so a derived attribute can supply its default some other way.
        /// </summary>
        public virtual object Value => _value;
    }
}
