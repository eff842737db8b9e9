/*
 * Keeps an in-memory list of rule set collections of any TIn/TOut pair and persists each through a
 * store that the injected resolver supplies for that type pair. Every save or load goes to the
 * store first and then updates the list: a save replaces the entry with the same type pair and Id
 * or appends, and a load replaces all entries of that type pair. GetCollection reads only this
 * list, so it sees a collection only after this instance saved or loaded it, or after it was added
 * to RuleSetCollections directly. Synchronous methods block on their async counterparts.
 */
using LanriNia.RulesEngine.Persistence;
namespace LanriNia.RulesEngine
{
    /// <summary>
    /// Wraps all collections to give functionality to the collection including querying and saving to DB
    /// </summary>
    public class RulesEngine
    {
        private readonly IRuleSetCollectionStoreResolver _storeResolver;
        /// <summary>
        /// Typed as the common base so collections with different TIn/TOut pairs share one list;
        /// lookups filter with type patterns.
        /// </summary>
        public List<MartenDBEntity> RuleSetCollections { get; set; } = new List<MartenDBEntity>();

        public RulesEngine(IRuleSetCollectionStoreResolver storeResolver)
        {
            _storeResolver = storeResolver ?? throw new ArgumentNullException(nameof(storeResolver));
        }
        public void SaveCollection<TIn, TOut>(RuleSetCollection<TIn, TOut> collection)
            where TOut : IComparable<TOut>
        {
            // Blocks on the async version; GetAwaiter().GetResult() rethrows the original
            // exception rather than an AggregateException.
            SaveCollectionAsync(collection).GetAwaiter().GetResult();
        }

        public async Task<RuleSetCollection<TIn, TOut>> SaveCollectionAsync<TIn, TOut>(RuleSetCollection<TIn, TOut> collection)
            where TOut : IComparable<TOut>
        {
            var savedCollection = await _storeResolver
                .GetStore<TIn, TOut>()
                .SaveAsync(collection)
                .ConfigureAwait(false);

            // Tracks and returns the instance from the store rather than the argument.
            UpdateTrackedCollections(savedCollection);

            return savedCollection;
        }

        public List<RuleSetCollection<TIn, TOut>> LoadCollections<TIn, TOut>()
            where TOut : IComparable<TOut>
        {
            return LoadCollectionsAsync<TIn, TOut>().GetAwaiter().GetResult();
        }

        public async Task<List<RuleSetCollection<TIn, TOut>>> LoadCollectionsAsync<TIn, TOut>()
            where TOut : IComparable<TOut>
        {
            var collections = (await _storeResolver
                .GetStore<TIn, TOut>()
                .GetAllAsync()
                .ConfigureAwait(false))
                .ToList();

            // Replaces the tracked collections of this TIn/TOut pair and keeps those of every other.
            RuleSetCollections = RuleSetCollections.Where(c => c is not RuleSetCollection<TIn, TOut>).Concat(collections).ToList();

            return collections;
        }

        public RuleSetCollection<TIn, TOut>? GetCollection<TIn, TOut>(string name)
            where TOut : IComparable<TOut>
        {
            // String == is ordinal and case-sensitive, unlike variable lookups; with duplicate
            // names the first tracked match wins, and untracked collections give null.
            return RuleSetCollections.FirstOrDefault(c =>
                c is RuleSetCollection<TIn, TOut> typedCollection &&
                typedCollection.Name == name) as RuleSetCollection<TIn, TOut>;
        }

        public void AddCollection<TIn, TOut>(RuleSetCollection<TIn, TOut> collection)
            where TOut : IComparable<TOut>
        {
            if (string.IsNullOrWhiteSpace(collection.Name))
                throw new ArgumentException("Collection must have a name");

            AddCollectionAsync(collection).GetAwaiter().GetResult();
        }

        public async Task<RuleSetCollection<TIn, TOut>> AddCollectionAsync<TIn, TOut>(RuleSetCollection<TIn, TOut> collection)
            where TOut : IComparable<TOut>
        {
            // Only blankness is checked; no uniqueness check is made on the name.
            if (string.IsNullOrWhiteSpace(collection.Name))
                throw new ArgumentException("Collection must have a name");

            return await SaveCollectionAsync(collection).ConfigureAwait(false);
        }

        public void AddCollection<TIn, TOut>(string name)
            where TOut : IComparable<TOut>
        {
            AddCollectionAsync<TIn, TOut>(name).GetAwaiter().GetResult();
        }

        public Task<RuleSetCollection<TIn, TOut>> AddCollectionAsync<TIn, TOut>(string name)
            where TOut : IComparable<TOut>
        {
            // The Id stays at its default here; tracking matches on whatever Id the saved instance
            // carries.
            var collection = new RuleSetCollection<TIn, TOut> { Name = name };
            return AddCollectionAsync(collection);
        }

        private void UpdateTrackedCollections<TIn, TOut>(RuleSetCollection<TIn, TOut> collection)
            where TOut : IComparable<TOut>
        {
            // Matches by type pair and Id, not by reference, so a different object with the same
            // Id replaces the tracked one.
            var existingIndex = RuleSetCollections.FindIndex(existing =>
                existing is RuleSetCollection<TIn, TOut> typedCollection &&
                typedCollection.Id == collection.Id);

            if (existingIndex >= 0)
            {
                RuleSetCollections[existingIndex] = collection;
                return;
            }

            RuleSetCollections.Add(collection);
        }
    }
}
