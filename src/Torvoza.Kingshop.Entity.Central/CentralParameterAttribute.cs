/*
 * Tags an enum field with its platform code string; only fields can carry it.
 */
using System;

namespace Torvoza.Kingshop.Entity.Central
{
    [AttributeUsage(AttributeTargets.Field)]
    public class CentralParameterAttribute : Attribute
    {
        public string PlatformCode { get; set; }
    }
}
