/*
 * Holds the feature name that SafePatcher reads off a patch class; Inherited = false keeps
 * subclasses of a tagged class from taking the same feature.
 */
using System;

namespace BondedCompanion.Core;

/// Names the feature a patch class belongs to. Patch classes without it belong
/// to the mod itself.
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class FeatureAttribute : Attribute
{
    public FeatureAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
