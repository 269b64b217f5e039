/*
 * Thrown when a feature's meta scripts cannot be resolved: it requires a feature that is not found.
 */
using System;

namespace HalwayiCore.Features
{
    public class FeatureResolveException : Exception
    {
        public FeatureResolveException(string message) : base(message)
        {
        }
    }
}
