/*
 * Marks a method with a route pattern, splitting it on '/' into Parts and keeping an Unlock value.
 * A method may carry several such attributes.
 */
using System;

using Microsoft.HockeyApp;
using Microsoft.Extensions.DependencyInjection;


namespace TalroNix.OnePassword
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public sealed class RouteAttribute : Attribute
    {
        public RouteAttribute(string pattern, Unlock unlock)
        {
            Parts = pattern.Split('/');
            Unlock = unlock;
        }

        public string[] Parts { get; }
        public Unlock Unlock { get; }
    }
}
