using LanriNia.RulesEngine;
using Marten;
using System;

namespace LanriNia.RulesEngine.Persistence
{
    /// <summary>
    /// Factory for creating rule set collection store instances.
    /// </summary>
    public static class RuleSetCollectionStoreFactory
    {
        /// <summary>
        /// Creates a file system rule set collection store.
        /// </summary>
        /// <typeparam name="TIn">The input type for rules.</typeparam>
        /// <typeparam name="TOut">The output type for rules.</typeparam>
        /// <param name="directoryPath">The base directory path for file storage.</param>
        /// <returns>A file system backed rule set collection store.</returns>
        public static IRuleSetCollectionStore<TIn, TOut> CreateFileSystemStore<TIn, TOut>(
            string directoryPath)
            where TOut : IComparable<TOut>
        {
            // The path is passed through unchecked here; only CreateStore rejects a null or empty
            // path.
            return new FileSystemRuleSetCollectionStore<TIn, TOut>(directoryPath);
        }

        /// <summary>
        /// Creates a Marten document store backed rule set collection store.
        /// </summary>
        /// <typeparam name="TIn">The input type for rules.</typeparam>
        /// <typeparam name="TOut">The output type for rules.</typeparam>
        /// <param name="documentStore">The Marten document store.</param>
        /// <returns>A Marten backed rule set collection store.</returns>
        public static IRuleSetCollectionStore<TIn, TOut> CreateMartenStore<TIn, TOut>(
            IDocumentStore documentStore)
            where TOut : IComparable<TOut>
        {
            // Marten's IDocumentStore; the Polecat overload takes Polecat.IDocumentStore, so the
            // two cannot be swapped.
            return new MartenRuleSetCollectionStore<TIn, TOut>(documentStore);
        }

        /// <summary>
        /// Creates a Polecat document store backed rule set collection store.
        /// </summary>
        /// <typeparam name="TIn">The input type for rules.</typeparam>
        /// <typeparam name="TOut">The output type for rules.</typeparam>
        /// <param name="documentStore">The Polecat document store.</param>
        /// <returns>A Polecat backed rule set collection store.</returns>
        public static IRuleSetCollectionStore<TIn, TOut> CreatePolecatStore<TIn, TOut>(
            Polecat.IDocumentStore documentStore)
            where TOut : IComparable<TOut>
        {
            return new PolecatRuleSetCollectionStore<TIn, TOut>(documentStore);
        }

        /// <summary>
        /// Creates an in-memory rule set collection store for testing.
        /// </summary>
        /// <typeparam name="TIn">The input type for rules.</typeparam>
        /// <typeparam name="TOut">The output type for rules.</typeparam>
        /// <returns>An in-memory rule set collection store.</returns>
        public static InMemoryRuleSetCollectionStore<TIn, TOut> CreateInMemoryStore<TIn, TOut>()
            where TOut : IComparable<TOut>
        {
            // Returns the concrete type rather than the interface, so callers can reach members
            // beyond IRuleSetCollectionStore.
            return new InMemoryRuleSetCollectionStore<TIn, TOut>();
        }

        /// <summary>
        /// Creates a store using the specified backend preference.
        /// </summary>
        /// <typeparam name="TIn">The input type for rules.</typeparam>
        /// <typeparam name="TOut">The output type for rules.</typeparam>
        /// <param name="documentStore">The Marten document store (used if useFileSystem is false).</param>
        /// <param name="fileSystemPath">The file system path (used if useFileSystem is true).</param>
        /// <param name="useFileSystem">Whether to use file system storage instead of Marten.</param>
        /// <returns>A rule set collection store using the specified backend.</returns>
        public static IRuleSetCollectionStore<TIn, TOut> CreateStore<TIn, TOut>(
            IDocumentStore? documentStore = null,
            string? fileSystemPath = null,
            bool? useFileSystem = null)
            where TOut : IComparable<TOut>
        {
            // A null flag counts as false, so leaving every argument at its default picks Marten
            // and throws for the missing document store.
            if (useFileSystem ?? false)
            {
                // Only checked when file storage is chosen; a path given alongside Marten is
                // ignored.
                if (string.IsNullOrEmpty(fileSystemPath))
                    throw new ArgumentException("File system path is required when using file system storage.", nameof(fileSystemPath));

                return CreateFileSystemStore<TIn, TOut>(fileSystemPath);
            }
            else
            {
                // Polecat is never chosen here; a Polecat store must come from CreatePolecatStore.
                if (documentStore == null)
                    throw new ArgumentException("Document store is required when using Marten storage.", nameof(documentStore));

                return CreateMartenStore<TIn, TOut>(documentStore);
            }
        }
    }
}
