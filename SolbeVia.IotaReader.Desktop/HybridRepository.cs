/*
 * Answers reads from a local IRepository store first and falls back to the backend proxy only when
 * the store gives back null or an empty result. When the constructor flag is set, whatever came
 * from the backend is then written into the store. Writes, deletes and the remaining reads go to
 * the store alone. Backend requests for types, folders, products, epubs and the private key pass
 * the session manager's current Session. Folders and products fetched remotely have their Type
 * swapped for the matching entry from GetProductTypesAsync before they are saved, so product types
 * are resolved, and possibly fetched and stored, first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolbeVia.IotaReader.Common;

namespace SolbeVia.IotaReader.Desktop
{

    internal class HybridRepository : IRepository, IFluent
    {
        #region Fields

        /// <summary>
        /// The store is both the first place every read looks and the target of every write, delete
        /// and cache fill made by this class.
        /// </summary>
        private readonly IRepository _store;
        private readonly IBackendProxy _backendProxy;
        private readonly IBackendSessionManager _sessionManager;
        /// <summary>
        /// When true, backend results are written to the store, so the next read finds them locally
        /// and skips the backend. When false, every read that finds the store empty asks the
        /// backend again.
        /// </summary>
        private readonly bool _storeRemoteEntities;
        #endregion

        #region Constructors
        /// <summary>
        /// Start is called once here, so the session manager is running before any method reads its
        /// Session.
        /// </summary>
        public HybridRepository(IRepository store,
            IBackendProxy backendProxy,
            IBackendSessionManager sessionManager,
            bool storeRemoteEntities)
        {
            _store = store;
            _backendProxy = backendProxy;
            _sessionManager = sessionManager;
            _storeRemoteEntities = storeRemoteEntities;
            //start session manager management.
            _sessionManager.Start();
        }
        #endregion

        #region IRepository
        public Task SaveAsync<T>(T entity, string line, bool isLine) where T : class
        {
            // NOTE: no posting back to the backend in method right now.
            return _store.SaveAsync(entity, line, isLine);
        }
        public Task SaveAsync<T>(T entity) where T : class
        {
            // NOTE: no posting back to the backend in method right now.
            return _store.SaveAsync(entity);
        }
        public Task DeleteAsync<T>(T entity) where T : class
        {
            // NOTE: no posting back to the backend in method right now.
            return _store.DeleteAsync(entity);
        }
        /// <summary>
        /// Single-entity lookups have no backend fallback: a miss in the store stays a miss.
        /// </summary>
        public Task<T> GetAsync<T>(int id) where T : class
        {
            return _store.GetAsync<T>(id);
        }


        /// <summary>
        /// Unlike the other backend reads, this request passes no session.
        /// </summary>
        public async Task<IEnumerable<ProcessName>> GetBlacklistedProcessesAsync()
        {
            var procs = await _store.GetBlacklistedProcessesAsync();
            // An empty sequence counts as missing, the same as null. A store holding zero
            // processes therefore falls through to the backend.
            if (procs != null && procs.Any())
            {
                return procs;
            }
            procs = await _backendProxy.GetBlacklistedProcessesAsync();
            if (_storeRemoteEntities)
            {
                foreach (var process in procs)
                {
                    // Saves run one after another, each awaited before the next starts.
                    await _store.SaveAsync(process);
                }
            }
            return procs;

        }

        public async Task<IEnumerable<ProductType>> GetProductTypesAsync()
        {
            var types = await _store.GetProductTypesAsync();
            if (types != null && types.Any())
            {
                return types;
            }

            // The remote request carries the current session from the session manager.
            types = await _backendProxy.GetProductTypesAsync(_sessionManager.Session);
            if (_storeRemoteEntities)
            {
                foreach (var type in types)
                {
                    await _store.SaveAsync(type);
                }
            }
            return types;
        }

        /// <summary>
        /// Languages and text come only from the store, with no backend fallback.
        /// </summary>
        public async Task<Languages> GetLanguagesAsync()
        {
            return await _store.GetLanguagesAsync();
        }
        public string GetText()
        {
            return _store.GetText();
        }

        public async Task<IEnumerable<Folder>> GetFoldersAsync()
        {
            var folders = await _store.GetFoldersAsync();
            if (folders != null && folders.Any())
            {
                return folders;
            }
            folders = await _backendProxy.GetFoldersAsync(_sessionManager.Session);
            
            // This can itself call the backend and store the types when the store has none. The
            // types are then in place before the folders are saved.
            var types = await GetProductTypesAsync();
            foreach (var folder in folders)
            {
                // The backend folder's own Type must be non-null because its Name is read. It is
                // replaced by the local type with the same Name, or by null when no name matches.
                folder.Type = types.FirstOrDefault(t => t.Name == folder.Type.Name);
            }
            if (_storeRemoteEntities)
            {
                foreach (var folder in folders)
                {
                    await _store.SaveAsync(folder);
                }
            }
            return folders;
        }

        public async Task<IEnumerable<LibraryItem>> GetProductsAsync(bool includeCoverImages)
        {
            // load from store
            var products = await _store.GetProductsAsync(includeCoverImages);
            if (products != null && products.Any())
            {
                return products;
            }
            
            // if empty get from backend...
            products = await _backendProxy.GetLibrariesAsync(_sessionManager.Session);

            var types = await GetProductTypesAsync();
            foreach (var product in products)
            {
                // An Id of 0 means no type and becomes null. Any other Id picks the type with that
                // Id, for example 3 picks the type whose Id is 3. An Id with no match also yields
                // null.
                product.Type = product.Type.Id == 0
                     ? null
                    : types.FirstOrDefault(p => p.Id == product.Type.Id);
                
            }

            if (includeCoverImages)
            {
                // Shuffles the order in which cover downloads start. The single Random instance is
                // only read inside OrderBy, which runs on one thread before the downloads start.
                var random = new System.Random();
                // All cover downloads are awaited, so the products are saved below with their
                // covers, and a failed download faults this call.
                await Task.WhenAll(products.OrderBy(x => random.Next()).Select(DownloadCoverAsync));
            }
            if (_storeRemoteEntities)
            {
                foreach (var product in products)
                {
                    await _store.SaveAsync(product);
                }
            }
            return products;
        }

        /// <summary>
        /// Wraps the proxy call in a per-product task so Select can map each product to one
        /// download. The cover is requested with the product itself as argument.
        /// </summary>
        private async Task DownloadCoverAsync(LibraryItem product)
        {
            await _backendProxy.GetCoverImageAsync(product);
        }
        public Task<IEnumerable<LibraryItem>> GetProductsAsync(string searchText, bool includeCoverImages)
        {
            throw new System.NotImplementedException();
        }
        public Task<IEnumerable<LibraryItem>> GetLastReadProductsAsync()
        {
            throw new System.NotImplementedException();
        }
        
        public Task<IEnumerable<Chapter>> GetChaptersAsync(LibraryItem item)
        {
            return _store.GetChaptersAsync(item);
        }

        /// <summary>
        /// The store gets the first chance to fill item.CoverImage. The backend is asked only if it
        /// is still null afterwards.
        /// </summary>
        public async Task LoadCoverImageAsync(LibraryItem item)
        {
            // only get the cover from the backend if it is not available in the store allready
            await _store.LoadCoverImageAsync(item);
            if (item.CoverImage == null)
            {
                await _backendProxy.GetCoverImageAsync(item);
                if (_storeRemoteEntities)
                {
                    // The whole item is saved, not just its cover image.
                    await _store.SaveAsync(item);
                }
            }
        }

        public async Task<byte[]> GetEpubFileAsync(int libraryItemId)
        {
            // if there is one in the store, return it...
            var epub = await _store.GetEpubFileAsync(libraryItemId);
            
            // An empty byte array is treated like null, so a zero-length stored epub triggers a
            // fresh download.
            if (epub != null && epub.Any())
            {
                return epub;
            }
            // if not, download epub from backend, and store it
            epub = await _backendProxy.DownloadProductAsync(new LibraryItem {Id = libraryItemId}, _sessionManager.Session);
            
            if (_storeRemoteEntities)
            {
                await _store.WriteEpubAsync(epub, libraryItemId);
            }
            return epub;
        }

        public async Task<byte[]> GetPrivateKeyAsync()
        {
            // if there is one in the store, return it...
            var privateKey = await _store.GetPrivateKeyAsync();
            // Same rule as for epubs: null or zero bytes means the key is fetched from the backend
            // with the current session.
            if (privateKey != null && privateKey.Any())
            {
                return privateKey;
            }
            privateKey = await _backendProxy.GetPrivateKeyAsync(_sessionManager.Session);
            if (_storeRemoteEntities)
            {
                await _store.WritePrivateKeyAsync(privateKey);
            }
            return privateKey;
        }

        /// <summary>
        /// Blob writes and deletes act on the store only and never reach the backend.
        /// </summary>
        public Task WriteEpubAsync(byte[] buff, int libraryItemId)
        {
            return _store.WriteEpubAsync(buff, libraryItemId);
        }
        public Task WritePrivateKeyAsync(byte[] buff)
        {
            return _store.WritePrivateKeyAsync(buff);
        }
        public Task DeleteEpubFileAsync(int libraryItemId)
        {
            return _store.DeleteEpubFileAsync(libraryItemId);
        }
        public Task DeletePrivateKeyAsync()
        {
            return _store.DeletePrivateKeyAsync();
        }

        public Task DeleteAllBlobsAsync()
        {
            throw new System.NotImplementedException();
        }
        public Task DeleteChaptersAsync(LibraryItem item)
        {
            throw new System.NotImplementedException();
        }
        public Task DeleteAllBookmarksAsync()
        {
            throw new System.NotImplementedException();
        }
        public Task DeleteAllChaptersAsync()
        {
            throw new System.NotImplementedException();
        }
        public Task DeleteAllFoldersAsync()
        {
            throw new System.NotImplementedException();
        }

        #endregion
        #region IFluent
        public void BeginTransaction()
        {
            throw new System.NotImplementedException();
        }

        public void Commit()
        {

            throw new System.NotImplementedException();
        }

        public void Rollback()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Inside the class, the unqualified GetType() resolves to object.GetType, not to this
        /// explicit implementation. It returns the runtime type without recursing.
        /// </summary>
        System.Type IFluent.GetType()
        {
            return GetType();
        }
        #endregion

    }
}
