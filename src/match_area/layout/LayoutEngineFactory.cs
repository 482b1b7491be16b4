using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ColorMatch.Game.Layout
{
    /// <summary>
    /// Creates the LayoutEngine that supports the layout algorithm of a puzzle definition.
    /// </summary>
    public static class LayoutEngineFactory
    {
        private static readonly Lazy<Dictionary<PuzzleDefinition.LayoutAlgorithm, ConstructorInfo>> EngineConstructors =
            new Lazy<Dictionary<PuzzleDefinition.LayoutAlgorithm, ConstructorInfo>>(FindEngineConstructors);

        /// <summary>
        /// Creates the layout engine for the given definition, laying shapes out into the container.
        /// The pool may be null, in which case new shapes are created.
        /// </summary>
        public static LayoutEngine CreateLayoutEngine(PuzzleDefinition def, Node2D container, NodePool<MatchShapeBase> pool)
        {
            if (def == null)
            {
                throw new ArgumentNullException(nameof(def));
            }
            if (container == null)
            {
                throw new ArgumentNullException(nameof(container));
            }

            if (!EngineConstructors.Value.TryGetValue(def.Layout, out var constructor))
            {
                throw new NotSupportedException($"No {nameof(LayoutEngine)} supports layout {def.Layout} (definition id: {def.Id})");
            }

            // Exceptions of the engine's constructor are thrown as they are, not wrapped.
            return (LayoutEngine)constructor.Invoke(BindingFlags.DoNotWrapExceptions, null, new object[] { def, container, pool }, null);
        }

        /// <summary>
        /// Finds the concrete LayoutEngine subclasses and the algorithm each one supports.
        /// </summary>
        private static Dictionary<PuzzleDefinition.LayoutAlgorithm, ConstructorInfo> FindEngineConstructors()
        {
            var constructors = new Dictionary<PuzzleDefinition.LayoutAlgorithm, ConstructorInfo>();
            var parameterTypes = new[] { typeof(PuzzleDefinition), typeof(Node2D), typeof(NodePool<MatchShapeBase>) };

            var engineTypes = typeof(LayoutEngine).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(LayoutEngine).IsAssignableFrom(t));
            foreach (var type in engineTypes)
            {
                var attribute = type.GetCustomAttributes(typeof(SupportedLayoutAlgorithmAttribute), true)
                    .SingleOrDefault() as SupportedLayoutAlgorithmAttribute;
                if (attribute == null)
                {
                    continue;
                }

                var constructor = type.GetConstructor(parameterTypes);
                if (constructor == null)
                {
                    throw new InvalidOperationException($"{type} must have a constructor ({string.Join(", ", parameterTypes.Select(p => p.Name))})");
                }
                if (constructors.ContainsKey(attribute.Algorithm))
                {
                    throw new InvalidOperationException($"Layout {attribute.Algorithm} is supported by both {constructors[attribute.Algorithm].DeclaringType} and {type}");
                }

                constructors[attribute.Algorithm] = constructor;
            }

            return constructors;
        }
    }
}
