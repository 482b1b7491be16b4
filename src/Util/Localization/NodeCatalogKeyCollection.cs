/*
 * Holds the property names of one node and builds each one's catalog key from the scene and node
 * paths only when Attributes is read. For example, scene "a.tscn", node "Panel/Label" and property
 * "text" give "a.tscn::Panel/Label:text".
 */
using System.Collections.Generic;
using System.Linq;

namespace ColorMatch.Util.Localization
{
    /// <summary>
    /// The translated properties of one node of a scene, each with its catalog key
    /// "{scenePath}::{nodePath}:{property}".
    /// </summary>
    public class NodeCatalogKeyCollection
    {
        private readonly List<string> properties = new List<string>();

        public string ScenePath { get; }
        public string NodePath { get; }

        public NodeCatalogKeyCollection(string scenePath, string nodePath)
        {
            ScenePath = scenePath;
            NodePath = nodePath;
        }

        public IEnumerable<(string property, string key)> Attributes =>
            properties.Select(p => (p, $"{ScenePath}::{NodePath}:{p}"));

        /// <summary>
        /// Duplicates are not rejected, so callers that need unique keys check Contains first.
        /// </summary>
        public void Add(string property)
        {
            properties.Add(property);
        }

        public bool Contains(string property)
        {
            return properties.Contains(property);
        }
    }
}
