namespace Torlavan.Api;

/// <summary>
/// Marks a class as the feature with the given id.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class FeatureAttribute : Attribute
{
    public FeatureAttribute(string id) => Id = id;

    public string Id { get; }

    /// <summary>Hidden features are left out of feature lists shown to players.</summary>
    public bool IsHidden { get; set; }
}

/// <summary>
/// The feature needs the feature of the given type enabled first.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
public sealed class FeatureDependencyAttribute : Attribute
{
    public FeatureDependencyAttribute(Type dependencyType) => DependencyType = dependencyType;

    public Type DependencyType { get; }
}
