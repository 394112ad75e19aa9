/*
 * Declares feature loading from an assembly path or an already loaded Assembly, plus listing
 * available manifests and looking up a feature type by id, which may yield null. It also declares
 * scanning a modules directory and forgetting the manifests recorded for one module directory.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using Torlavan.Api;

namespace Torlavan.Engine.Modules;

public interface IModuleLoader
{
    List<IFeature> LoadFeaturesFromPath(string assemblyPath);
    List<IFeature> ScanForFeatures(Assembly assembly);
    IEnumerable<FeatureManifest> GetAllAvailableManifests();
    Type? GetFeatureType(string featureId);
    void ScanModulesDirectory(string directory);
    void ForgetModuleManifests(string moduleDirectory);
}
