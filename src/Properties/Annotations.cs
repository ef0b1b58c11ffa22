/*
 * Marker attribute for methods, with no members or behavior.
 */
using System;

namespace AirTTLB1Updater.Annotations
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
