// Stand-in for the product's desktop BFF SDK calls (MeldaRixDesktopBffSDK.Api), which are not in this repo.
// The calls work on an in-memory resource store, one per base path.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRixDesktopBffSDK.Client;
using MeldaRixDesktopBffSDK.Model;
using ResourceModel = MeldaRixDesktopBffSDK.Model.MeldaRixServicesStorageAPIModelV2ResourceResourceWithPermissionApiResponseModel;
using ResourceType = MeldaRixDesktopBffSDK.Model.MeldaRixServicesStorageAbstractV2ModelResourceType;

namespace MeldaRixDesktopBffSDK.Api
{
    public interface IApiAccessor
    {
        IReadableConfiguration Configuration { get; }
    }

    public interface IResourceApi : IApiAccessor
    {
        Task<MeldaRixServicesStorageAPIModelV1ResourceResourcesListApiResponseModel> IoStorageApiV3ResourcesPostAsync(MeldaRixServicesStorageAPIModelV3ResourceGetResourcesApiRequestModel request);

        Task<MeldaRixServicesStorageAPIModelV2ResourceCreateResourceApiResponseModel> IoStorageApiV2ResourcesCreatePostAsync(MeldaRixServicesStorageAPIModelV1ResourceCreateResourceApiRequestModel request);

        Task<MeldaRixServicesStorageAPIModelV1ResourceResourceWithPermissionApiResponseModel> IoStorageApiV1ResourcesPatchAsync(MeldaRixServicesStorageAPIModelV1ResourceModifyResourcesApiRequestModel request);

        Task<MeldaRixServicesStorageAPIModelV2ResourceGetResourcesApiResponseModel> IoStorageApiV3ResourcesVersionsPostAsync(MeldaRixServicesStorageAPIModelV3ResourceGetFileVersionsApiRequestModel request);

        Task IoStorageApiV3ResourcesDeleteAsync(IList<MeldaRixServicesStorageAPIModelV2ResourceDeleteResourcesApiRequestModel> request);
    }

    public interface IResourcesApi : IApiAccessor
    {
        Task<MeldaRixServicesStorageAPIModelV1ResourceResourcesListApiResponseModel> ApiV1ResourcesFolderTopGetAsync();
    }

    public interface ICapabilitiesApi : IApiAccessor
    {
        Task<MeldaRixServicesStorageAPIModelV1CapabilitiesGetCapabilitiesApiResponseModel> IoStorageApiV1CapabilitiesPostAsync(MeldaRixServicesStorageAPIModelV1CapabilitiesGetCapabilitiesApiRequestModel request);
    }

    public interface IUploadApi : IApiAccessor
    {
        Task<MeldaRixServicesStorageAPIModelV1ResourceUploadGetUploadSpecApiResponseModel> IoStorageApiV2UploadPostAsync(MeldaRixServicesStorageAPIModelV2ResourceUploadGetUploadSpecApiRequestModel request);

        Task<MeldaRixServicesStorageAPIModelV2ResourceUploadUploadCompleteApiResponseModel> IoStorageApiV2UploadCompletePostAsync(MeldaRixServicesStorageAPIModelV2ResourceUploadUploadCompleteApiRequestModel request);
    }

    public interface IDownloadApi : IApiAccessor
    {
        Task<MeldaRixServicesStorageAPIModelV1ResourceDownloadGetDownloadUrlApiResponseModel> IoStorageApiV3DownloadPostAsync(MeldaRixServicesStorageAPIModelV3ResourceDownloadGetDownloadUrlApiRequestModel request);
    }

    public interface IEditApi : IApiAccessor
    {
        Task<MeldaRixServicesStorageAPIModelV2ResourceEditGetEditSpecApiResponseModel> IoStorageApiV2EditPostAsync(MeldaRixServicesStorageAPIModelV2ResourceEditGetEditSpecApiRequestModel request);
    }

    /// <summary>
    /// Resources, their versions and their parents, kept in memory.
    /// </summary>
    internal sealed class BffResourceStore
    {
        private static readonly ConcurrentDictionary<string, BffResourceStore> Stores = new ConcurrentDictionary<string, BffResourceStore>(StringComparer.OrdinalIgnoreCase);

        private readonly object gate = new object();
        private readonly Dictionary<string, ResourceModel> resources = new Dictionary<string, ResourceModel>();
        private readonly Dictionary<string, List<ResourceModel>> versions = new Dictionary<string, List<ResourceModel>>();

        public static BffResourceStore For(IReadableConfiguration configuration)
        {
            // Any non-empty access token is accepted and never checked further, whereas the
            // generated SDK sends the token with each request and the service at BasePath decides
            // whether it is valid.
            if (string.IsNullOrEmpty(configuration?.AccessToken))
            {
                throw new UnauthorizedAccessException("The call carries no access token.");
            }

            return Stores.GetOrAdd(configuration.BasePath ?? "", _ => new BffResourceStore());
        }

        public List<ResourceModel> Children(string parentRid)
        {
            lock (gate)
            {
                return resources.Values
                    .Where(r => string.Equals(r.ParentRid ?? "", parentRid ?? "", StringComparison.Ordinal))
                    .OrderBy(r => r.CreatedDate)
                    .ToList();
            }
        }

        public ResourceModel Find(string rid)
        {
            lock (gate)
            {
                return rid != null && resources.TryGetValue(rid, out var r) ? r : null;
            }
        }

        public ResourceModel Add(string parentRid, string name, ResourceType type)
        {
            lock (gate)
            {
                if (!string.IsNullOrEmpty(parentRid) && !resources.ContainsKey(parentRid))
                {
                    throw new KeyNotFoundException($"No resource {parentRid}.");
                }

                var existing = resources.Values.FirstOrDefault(r => r.ParentRid == parentRid && r.ResourceType == type
                    && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    return existing;
                }

                var resource = new ResourceModel
                {
                    Rid = Guid.NewGuid().ToString("N"),
                    ParentRid = parentRid,
                    Name = name,
                    ResourceType = type,
                    Etag = NewEtag(),
                    CreatedDate = DateTime.UtcNow,
                };
                resources[resource.Rid] = resource;
                return resource;
            }
        }

        public ResourceModel Rename(string rid, string name, string etag)
        {
            lock (gate)
            {
                var resource = Find(rid) ?? throw new KeyNotFoundException($"No resource {rid}.");
                if (!string.IsNullOrEmpty(etag) && etag != resource.Etag)
                {
                    throw new InvalidOperationException($"Resource {rid} has changed.");
                }

                resource.Name = name;
                resource.Etag = NewEtag();
                return resource;
            }
        }

        public ResourceModel AddVersion(string fileRid, long size)
        {
            lock (gate)
            {
                var file = Find(fileRid) ?? throw new KeyNotFoundException($"No resource {fileRid}.");
                if (!versions.TryGetValue(fileRid, out var list))
                {
                    versions[fileRid] = list = new List<ResourceModel>();
                }

                file.Etag = NewEtag();
                file.Size = size;
                var version = new ResourceModel
                {
                    Rid = fileRid + "." + (list.Count + 1),
                    ParentRid = fileRid,
                    Name = file.Name,
                    ResourceType = file.ResourceType,
                    Etag = file.Etag,
                    Size = size,
                    CreatedDate = DateTime.UtcNow,
                };
                list.Add(version);
                return version;
            }
        }

        public List<ResourceModel> Versions(string fileRid)
        {
            lock (gate)
            {
                return versions.TryGetValue(fileRid ?? "", out var list) ? list.ToList() : new List<ResourceModel>();
            }
        }

        public void Delete(string rid, bool wholeResource)
        {
            lock (gate)
            {
                if (!wholeResource)
                {
                    foreach (var list in versions.Values)
                    {
                        list.RemoveAll(v => v.Rid == rid);
                    }

                    return;
                }

                var doomed = new List<string> { rid };
                for (int i = 0; i < doomed.Count; i++)
                {
                    doomed.AddRange(resources.Values.Where(r => r.ParentRid == doomed[i]).Select(r => r.Rid));
                }

                foreach (var r in doomed)
                {
                    resources.Remove(r);
                    versions.Remove(r);
                }
            }
        }

        private static string NewEtag() => Guid.NewGuid().ToString("N").Substring(0, 12);
    }

    public abstract class BffApiBase : IApiAccessor
    {
        protected BffApiBase(Configuration configuration)
        {
            Configuration = configuration ?? new Configuration();
        }

        public IReadableConfiguration Configuration { get; }

        internal BffResourceStore Store => BffResourceStore.For(Configuration);

        protected string Url(string path) => (Configuration.BasePath ?? "").TrimEnd('/') + "/" + path;
    }

    public class ResourceApi : BffApiBase, IResourceApi
    {
        public ResourceApi(Configuration configuration) : base(configuration)
        {
        }

        public Task<MeldaRixServicesStorageAPIModelV1ResourceResourcesListApiResponseModel> IoStorageApiV3ResourcesPostAsync(MeldaRixServicesStorageAPIModelV3ResourceGetResourcesApiRequestModel request)
        {
            var page = Store.Children(request.Rid);
            if (request.SortDirection == MeldaRixServicesStorageAPIModelV1ResourceSortDirection.NUMBER_1)
            {
                page.Reverse();
            }

            return Task.FromResult(new MeldaRixServicesStorageAPIModelV1ResourceResourcesListApiResponseModel
            {
                Resources = page.Skip(Math.Max(0, request.Skip)).Take(Math.Max(0, request.Take)).ToList(),
            });
        }

        public Task<MeldaRixServicesStorageAPIModelV2ResourceCreateResourceApiResponseModel> IoStorageApiV2ResourcesCreatePostAsync(MeldaRixServicesStorageAPIModelV1ResourceCreateResourceApiRequestModel request)
        {
            var resource = Store.Add(request.ParentRid, request.Name, request.ResourceType);
            return Task.FromResult(new MeldaRixServicesStorageAPIModelV2ResourceCreateResourceApiResponseModel { Resource = resource });
        }

        public Task<MeldaRixServicesStorageAPIModelV1ResourceResourceWithPermissionApiResponseModel> IoStorageApiV1ResourcesPatchAsync(MeldaRixServicesStorageAPIModelV1ResourceModifyResourcesApiRequestModel request)
        {
            var resource = Store.Rename(request.Rid, request.Name, request.Etag);
            return Task.FromResult(new MeldaRixServicesStorageAPIModelV1ResourceResourceWithPermissionApiResponseModel
            {
                Rid = resource.Rid,
                Name = resource.Name,
                Etag = resource.Etag,
            });
        }

        public Task<MeldaRixServicesStorageAPIModelV2ResourceGetResourcesApiResponseModel> IoStorageApiV3ResourcesVersionsPostAsync(MeldaRixServicesStorageAPIModelV3ResourceGetFileVersionsApiRequestModel request)
        {
            var list = Store.Versions(request.Rid);
            if (request.SortDirection == MeldaRixServicesStorageAPIModelV1ResourceSortDirection.NUMBER_1)
            {
                list.Reverse();
            }

            return Task.FromResult(new MeldaRixServicesStorageAPIModelV2ResourceGetResourcesApiResponseModel
            {
                Resources = list.Skip(Math.Max(0, request.Skip)).Take(Math.Max(0, request.Take)).ToList(),
            });
        }

        public Task IoStorageApiV3ResourcesDeleteAsync(IList<MeldaRixServicesStorageAPIModelV2ResourceDeleteResourcesApiRequestModel> request)
        {
            var store = Store;
            foreach (var item in request ?? new List<MeldaRixServicesStorageAPIModelV2ResourceDeleteResourcesApiRequestModel>())
            {
                store.Delete(item.Rid, item.DeleteAllVersions);
            }

            return Task.CompletedTask;
        }
    }

    public class ResourcesApi : BffApiBase, IResourcesApi
    {
        public ResourcesApi(Configuration configuration) : base(configuration)
        {
        }

        public Task<MeldaRixServicesStorageAPIModelV1ResourceResourcesListApiResponseModel> ApiV1ResourcesFolderTopGetAsync()
        {
            return Task.FromResult(new MeldaRixServicesStorageAPIModelV1ResourceResourcesListApiResponseModel
            {
                Resources = Store.Children(null).Where(r => r.ResourceType == ResourceType.NUMBER_2).ToList(),
            });
        }
    }

    public class CapabilitiesApi : BffApiBase, ICapabilitiesApi
    {
        public CapabilitiesApi(Configuration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// An existing container may be read, changed and shared; an unknown one has no capabilities.
        /// </summary>
        public Task<MeldaRixServicesStorageAPIModelV1CapabilitiesGetCapabilitiesApiResponseModel> IoStorageApiV1CapabilitiesPostAsync(MeldaRixServicesStorageAPIModelV1CapabilitiesGetCapabilitiesApiRequestModel request)
        {
            var container = Store.Find(request.ContainerRid);
            return Task.FromResult(new MeldaRixServicesStorageAPIModelV1CapabilitiesGetCapabilitiesApiResponseModel
            {
                ContainerRid = request.ContainerRid,
                Capabilities = container == null ? new List<string>() : new List<string> { "Read", "Write", "Delete", "Share" },
            });
        }
    }

    public class UploadApi : BffApiBase, IUploadApi
    {
        public UploadApi(Configuration configuration) : base(configuration)
        {
        }

        public Task<MeldaRixServicesStorageAPIModelV1ResourceUploadGetUploadSpecApiResponseModel> IoStorageApiV2UploadPostAsync(MeldaRixServicesStorageAPIModelV2ResourceUploadGetUploadSpecApiRequestModel request)
        {
            // The file is entered in the store as soon as the upload spec is requested, before any
            // chunk arrives. ChunkUri and FinishUri are only built from BasePath, and nothing in
            // this stub answers at them. The generated SDK returns the addresses that the service
            // issues.
            var file = Store.Add(request.ParentRid, request.FileName, ResourceType.NUMBER_1);
            file.Size = request.FileSize;
            return Task.FromResult(new MeldaRixServicesStorageAPIModelV1ResourceUploadGetUploadSpecApiResponseModel
            {
                Rid = file.Rid,
                ChunkUri = Url("upload/" + file.Rid),
                FinishUri = Url("upload/" + file.Rid + "/finish"),
            });
        }

        public Task<MeldaRixServicesStorageAPIModelV2ResourceUploadUploadCompleteApiResponseModel> IoStorageApiV2UploadCompletePostAsync(MeldaRixServicesStorageAPIModelV2ResourceUploadUploadCompleteApiRequestModel request)
        {
            var store = Store;
            var file = store.Find(request.File?.FileRid) ?? store.Add(request.ParentRid, request.File?.FileName, ResourceType.NUMBER_1);
            // Completing an upload only records a new version carrying the size given when the
            // spec was requested. No file content is received or kept, unlike an upload to the
            // service.
            store.AddVersion(file.Rid, file.Size);
            return Task.FromResult(new MeldaRixServicesStorageAPIModelV2ResourceUploadUploadCompleteApiResponseModel { Resource = file });
        }
    }

    public class DownloadApi : BffApiBase, IDownloadApi
    {
        public DownloadApi(Configuration configuration) : base(configuration)
        {
        }

        public Task<MeldaRixServicesStorageAPIModelV1ResourceDownloadGetDownloadUrlApiResponseModel> IoStorageApiV3DownloadPostAsync(MeldaRixServicesStorageAPIModelV3ResourceDownloadGetDownloadUrlApiRequestModel request)
        {
            var store = Store;
            var rids = (request.Rids ?? new List<string>()).Where(rid => store.Find(rid) != null).ToList();
            return Task.FromResult(new MeldaRixServicesStorageAPIModelV1ResourceDownloadGetDownloadUrlApiResponseModel
            {
                DownloadUrl = rids.Count == 0 ? null : Url("download?parent=" + Uri.EscapeDataString(request.ParentRid ?? "") + "&rids=" + string.Join(",", rids)),
            });
        }
    }

    public class EditApi : BffApiBase, IEditApi
    {
        public EditApi(Configuration configuration) : base(configuration)
        {
        }

        public Task<MeldaRixServicesStorageAPIModelV2ResourceEditGetEditSpecApiResponseModel> IoStorageApiV2EditPostAsync(MeldaRixServicesStorageAPIModelV2ResourceEditGetEditSpecApiRequestModel request)
        {
            var file = Store.Find(request.Rid);
            return Task.FromResult(new MeldaRixServicesStorageAPIModelV2ResourceEditGetEditSpecApiResponseModel
            {
                EditUrl = file == null ? null : Url("edit/" + file.Rid),
            });
        }
    }
}
