using Godot;
using System;
using System.Collections.Generic;

namespace ColorMatch.Game
{
    /// <summary>
    /// A pool of reusable Nodes of the specified type.
    /// </summary>
    public class NodePool<T> : IDisposable where T : Node, new()
    {
        /// <summary>
        /// This queue also serves as the lock object for FromPool, ReturnToPool and Dispose.
        /// </summary>
        private Queue<T> pool;
        private int inUse = 0;
        private Type concreteType;

        public NodePool(int initialCapacity) : this(initialCapacity, null) {}

        /// <summary>
        /// Initialise a node pool with the given capacity.
        /// The type of objects returned can be configured with concreteType, but they must inherit the given type T.
        /// </summary>
        public NodePool(int initialCapacity, Type concreteType)
        {
            // This check runs before any instance is created, so an incompatible type never
            // reaches the cast in AddInstancesToPool.
            if (concreteType != null && !typeof(T).IsAssignableFrom(concreteType)) {
                throw new ArgumentException($"Given concreteType '{concreteType}' was not compatible with base type '{typeof(T)}'");
            }
            this.concreteType = concreteType;
            this.pool = new Queue<T>();
            AddInstancesToPool(initialCapacity);
        }

        private void AddInstancesToPool(int numInstances)
        {
            for (var i = 0; i < numInstances; i++) 
            {
                T node;
                if (this.concreteType != null) {
                    // concreteType needs a public parameterless constructor, otherwise Activator
                    // throws here.
                    node = (T)Activator.CreateInstance(this.concreteType);
                }
                else
                {
                    node = new T();
                }

                this.pool.Enqueue(node);
            }
        }

        /// <summary>
        /// Gets a node from the pool.
        /// </summary>
        public T FromPool()
        {
            lock (this.pool)
            {
                if (this.pool.Count == 0)
                {
                    // The pool grows by half the in-use count, but never by fewer than 100. For
                    // example, 400 in use adds 200, and 50 in use adds 100.
                    var expansion = Math.Max((int)(this.inUse * 0.5), 100);
                    AddInstancesToPool(expansion);
                    GD.PushWarning($"{this.GetType()} increased pool capacity (New = {expansion}, InUse = {this.inUse})");
                }

                // inUse counts nodes handed out and not yet returned, and it drives the next
                // expansion size.
                this.inUse++;
                return this.pool.Dequeue();
            }
        }

        /// <summary>
        /// Returns a node to the pool.
        /// </summary>
        public void ReturnToPool(T instance)
        {
            lock (this.pool)
            {
                this.pool.Enqueue(instance);
                this.inUse--;
            }
        }

        /// <summary>
        /// Returns the type of concrete instance that will be vended.
        /// </summary>
        public Type ConcreteType => this.concreteType ?? typeof(T);

        /// <summary>
        /// Disposes all unused instances in this pool. Use this when the pooled objects are no longer needed.
        /// After disposing, this empty pool should not be used.
        /// </summary>
        public void Dispose()
        {
            lock (this.pool)
            {
                // Only nodes still in the queue are freed; nodes currently handed out are left to
                // their holders.
                while (this.pool.Count > 0) {
                    this.pool.Dequeue().Free();
                }
            }

            // Empty pool should not be used after
            this.pool = null;
        }
    }
}
