using System;

namespace Oblatix.ManicTime.Shared.Annotations
{
    /// <summary>
    /// Marks that the items of a collection, or the result of a task, can be null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Delegate | AttributeTargets.Field)]
    public sealed class ItemCanBeNullAttribute : Attribute
    {
    }
}
