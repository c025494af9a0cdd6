/*
 * Wraps the desktop BFF SDK to list, create, rename, upload, download, version, edit and delete
 * storage resources. Each API property builds a fresh SDK client from GetBffClientConfig. That
 * config reads the current OAuth token, resolves the base URL for the current environment and
 * attaches identity and tool headers, so headers added to one client do not carry over to another.
 * Most methods map a folder or item onto a request model, await one call and return the response
 * or one part of it. GetResources instead requests pages until the server runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.DesktopNativeBff;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Database.Enums;
using MeldaRix.Client.Windows.Ui.Auth;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRixDesktopBffSDK.Api;
using MeldaRixDesktopBffSDK.Client;
using MeldaRixDesktopBffSDK.Model;

namespace MeldaRix.Client.Windows.Ui.DesktopNativeBff
{
    internal class StorageClient : IStorageClient
    {
        /// <summary>
        /// Source of the OAuth token; without a current token, every API property throws when it is
        /// read.
        /// </summary>
        private readonly ICurrentTokenWrapper currentTokenWrapper;
        /// <summary>
        /// Supplies the signed-in user whose account id, user id and domain go into request
        /// headers.
        /// </summary>
        private readonly IIdentityService identityService;
        /// <summary>
        /// Supplies the request id sent as X-CFWIN-RequestId.
        /// </summary>
        private readonly IReportingService reportingService;

        /// <summary>
        /// Each read constructs a new client and configuration, so an operation that adds headers
        /// must keep one instance. The properties are virtual, so subclasses can return other
        /// implementations.
        /// </summary>
        protected virtual IResourceApi ResourceApi => new ResourceApi(GetBffClientConfig());
        protected virtual ICapabilitiesApi CapabilitiesApi => new CapabilitiesApi(GetBffClientConfig());
        protected virtual IUploadApi UploadApi => new UploadApi(GetBffClientConfig());
        protected virtual IDownloadApi DownloadApi => new DownloadApi(GetBffClientConfig());
        protected virtual IEditApi EditApi => new EditApi(GetBffClientConfig());
        protected virtual IResourcesApi BffResourcesApi => new ResourcesApi(GetBffClientConfig());

        public StorageClient(ICurrentTokenWrapper currentTokenWrapper,
            IIdentityService identityService,
            IReportingService reportingService)
        {
            this.currentTokenWrapper = currentTokenWrapper;
            this.identityService = identityService;
            this.reportingService = reportingService;
        }

        /// <summary>
        /// Returns null, not an empty sequence, when the response itself is null.
        /// </summary>
        public async Task<IEnumerable<MeldaRixServicesStorageAPIModelV2ResourceResourceWithPermissionApiResponseModel>> GetTopFolderResources()
        {
            var response = await this.BffResourcesApi.ApiV1ResourcesFolderTopGetAsync();

            return response?.Resources;
        }

        /// <summary>
        /// Collects every child resource of the folder by requesting pages of 50 and advancing Skip
        /// by the count received. A short or empty page ends the loop. With 120 children the calls
        /// use Skip 0, 50 and 100 and get 50, 50 and 20. With exactly 100 children, a third call
        /// returns nothing and stops the loop.
        /// </summary>
        public async Task<IEnumerable<MeldaRixServicesStorageAPIModelV2ResourceResourceWithPermissionApiResponseModel>> GetResources(FileSystemOakwoodFolder folder, string correlationId)
        {
            const int take = 50;
            List<MeldaRixServicesStorageAPIModelV2ResourceResourceWithPermissionApiResponseModel> allResources =
                new List<MeldaRixServicesStorageAPIModelV2ResourceResourceWithPermissionApiResponseModel>();
            MeldaRixServicesStorageAPIModelV3ResourceGetResourcesApiRequestModel resourceRequestPayload =
                CreateResourceRequestPayload(folder, take);

            // The client is captured once, so the correlation header added below stays on the
            // instance used for every page; reading ResourceApi again would build a client without
            // it.
            IResourceApi api = ResourceApi;
            if (!string.IsNullOrWhiteSpace(correlationId))
            {
                api.Configuration.DefaultHeaders.Add("CorrelationId", correlationId);
            }

            bool resourcesReceived;

            do
            {
                MeldaRixServicesStorageAPIModelV1ResourceResourcesListApiResponseModel response = await api.IoStorageApiV3ResourcesPostAsync(resourceRequestPayload);
                List<MeldaRixServicesStorageAPIModelV2ResourceResourceWithPermissionApiResponseModel> resources = response.Resources;
                if (resources != null && resources.Count > 0)
                {
                    allResources.AddRange(resources);

                    resourceRequestPayload.Skip += resources.Count;
                    // Only a full page means more may follow.
                    resourcesReceived = resources.Count == take;
                }
                else
                {
                    resourcesReceived = false;
                }
            }
            while (resourcesReceived);

            return allResources;
        }

        /// <summary>
        /// Requests the capabilities of the container identified by containerRid and returns the
        /// response unchanged.
        /// </summary>
        public async Task<MeldaRixServicesStorageAPIModelV1CapabilitiesGetCapabilitiesApiResponseModel> GetCapabilities(string containerRid)
        {
            var request = new MeldaRixServicesStorageAPIModelV1CapabilitiesGetCapabilitiesApiRequestModel(containerRid);
            var response = await this.CapabilitiesApi.IoStorageApiV1CapabilitiesPostAsync(request);
            return response;
        }

        /// <summary>
        /// Builds the upload-spec request for one file in destination from the folder rid, the file
        /// name and size, and the caller's batch id, upload method and raw flag, then returns the
        /// response unchanged.
        /// </summary>
        public async Task<MeldaRixServicesStorageAPIModelV1ResourceUploadGetUploadSpecApiResponseModel> Upload(FileSystemOakwoodFolder destination, FileSystemOakwoodFile file, string batchId, string uploadMethod, bool raw, bool isVersioningEnabled)
        {
            string parentRid = destination.Rid;
            string fileName = file.FileName.ToString();
#pragma warning disable CS0612
            // The size property is marked obsolete, hence the suppressed warning; a missing size
            // is sent as 0.
            var fileSize = file.FileSizeBytes ?? 0;
#pragma warning restore CS0612

            var isLegacyContainer = destination.IsLegacyContainer();
            // isVersioningEnabled is passed twice, once negated right after the size and once as
            // given. The container's legacy status also goes with the request. The remaining
            // arguments are fixed for every upload.
            var request = new MeldaRixServicesStorageAPIModelV2ResourceUploadGetUploadSpecApiRequestModel(
                                                            parentRid,
                                                            uploadMethod,
                                                            fileName,
                                                            fileSize,
                                                            !isVersioningEnabled,
                                                            batchId,
                                                            true,
                                                            "html5",
                                                            raw,
                                                            isVersioningEnabled,
                                                            isLegacyContainer,
                                                            null);

            var response = await this.UploadApi.IoStorageApiV2UploadPostAsync(request);

            return response;
        }

        /// <summary>
        /// Reports an upload as finished by sending the parent rid with one uploaded-file item. The
        /// item is built from the file's name and rid, the same negated and plain versioning flags
        /// that Upload sends, and the legacy-container status.
        /// </summary>
        public async Task<MeldaRixServicesStorageAPIModelV2ResourceUploadUploadCompleteApiResponseModel> UploadComplete(FileSystemOakwoodFolder destination, FileSystemOakwoodFile file, bool isVersioningEnabled)
        {
            string parentRid = destination.Rid;
            string fileName = file.FileName.ToString();
            string fileRid = file.Rid;
            var isLegacyContainer = destination.IsLegacyContainer();
            var request = new MeldaRixServicesStorageAPIModelV2ResourceUploadUploadCompleteApiRequestModel(
                parentRid,
                new MeldaRixServicesStorageAPIModelV2ResourceUploadUploadedFileItem(fileName, fileRid, !isVersioningEnabled, false, isVersioningEnabled, null, isLegacyContainer));

            var response = await this.UploadApi.IoStorageApiV2UploadCompletePostAsync(request);

            return response;
        }

        /// <summary>
        /// CreateFolder and CreateFile send the same request shape under destination. They differ
        /// in the resource type value, and CreateFolder passes an empty string and false where
        /// CreateFile passes null. Both return the created resource, or null when the response is
        /// null.
        /// </summary>
        public async Task<MeldaRixServicesStorageAPIModelV2ResourceResourceWithPermissionApiResponseModel> CreateFolder(FileSystemOakwoodFolder destination, string folderName)
        {
            var request = new MeldaRixServicesStorageAPIModelV1ResourceCreateResourceApiRequestModel(
                destination.Rid,
                folderName,
                MeldaRixServicesStorageAbstractV2ModelResourceType.NUMBER_2,
                "",
                destination.IsLegacyContainer(),
                false);

            var response = await this.ResourceApi.IoStorageApiV2ResourcesCreatePostAsync(request);
            return response?.Resource;
        }

        public async Task<MeldaRixServicesStorageAPIModelV2ResourceResourceWithPermissionApiResponseModel> CreateFile(FileSystemOakwoodFolder destination, string fileName)
        {
            var request = new MeldaRixServicesStorageAPIModelV1ResourceCreateResourceApiRequestModel(
                destination.Rid,
                fileName,
                MeldaRixServicesStorageAbstractV2ModelResourceType.NUMBER_1,
                null,
                destination.IsLegacyContainer(),
                null);

            var response = await this.ResourceApi.IoStorageApiV2ResourcesCreatePostAsync(request);
            return response?.Resource;
        }

        /// <summary>
        /// Sends the item's rid, its current Name as the name to apply, and its Etag in a single
        /// patch; the response is returned unchanged.
        /// </summary>
        public async Task<MeldaRixServicesStorageAPIModelV1ResourceResourceWithPermissionApiResponseModel> RenameResource(IFileSystemOakwoodItem item)
        {
            var request = new MeldaRixServicesStorageAPIModelV1ResourceModifyResourcesApiRequestModel(item.Rid, item.Name.ToString(), item.Etag);
            var response = await this.ResourceApi.IoStorageApiV1ResourcesPatchAsync(request);
            return response;
        }

        /// <summary>
        /// Requests one download URL covering all given items, identified by their rids under the
        /// parent folder; the parent's legacy status goes with the request.
        /// </summary>
        public async Task<MeldaRixServicesStorageAPIModelV1ResourceDownloadGetDownloadUrlApiResponseModel> Download(FileSystemOakwoodFolder parent, List<IFileSystemOakwoodItem> items)
        {
            var request = new MeldaRixServicesStorageAPIModelV3ResourceDownloadGetDownloadUrlApiRequestModel(parent.Rid, items.Select(item => item.Rid).ToList(), null, false, false, false, parent.IsLegacyContainer(), null);
            var response = await this.DownloadApi.IoStorageApiV3DownloadPostAsync(request);
            return response;
        }

        /// <summary>
        /// Returns one page of the item's versions sorted by CreatedDate, 20 by default starting at
        /// skip 0. The legacy flag is worked out from the item's own rid, not from a folder.
        /// </summary>
        public async Task<MeldaRixServicesStorageAPIModelV2ResourceGetResourcesApiResponseModel> GetFileVersions(IFileSystemOakwoodItem item, int skip = 0, int take = 20)
        {
            var request = new MeldaRixServicesStorageAPIModelV3ResourceGetFileVersionsApiRequestModel(
                skip,
                "CreatedDate",
                MeldaRixServicesStorageAPIModelV1ResourceSortDirection.NUMBER_1,
                take,
                true,
                item.Rid,
                item.Rid.IsLeafResourceLegacyFile(),
                MeldaRixServicesStorageAPIModelV1ResourceDeletedResourceRetrievalType.NUMBER_0,
                null,
                false);
            var response = await this.ResourceApi.IoStorageApiV3ResourcesVersionsPostAsync(request);
            return response;
        }

        /// <summary>
        /// Deletes all given items in one request, each sent with its rid and etag. The entries
        /// here match those in DeleteItemVersions except that the fourth flag is true here and
        /// false there.
        /// </summary>
        public async Task Delete(params IFileSystemOakwoodItem[] items)
        {
            IList<MeldaRixServicesStorageAPIModelV2ResourceDeleteResourcesApiRequestModel> payload = new List<MeldaRixServicesStorageAPIModelV2ResourceDeleteResourcesApiRequestModel>();
            foreach (var item in items)
            {
                payload.Add(new MeldaRixServicesStorageAPIModelV2ResourceDeleteResourcesApiRequestModel(item.Rid, item.Etag, false, true, null));
            }

            await this.ResourceApi.IoStorageApiV3ResourcesDeleteAsync(payload);
        }

        public async Task DeleteItemVersions(List<OakwoodItem> items)
        {
            IList<MeldaRixServicesStorageAPIModelV2ResourceDeleteResourcesApiRequestModel> payload = new List<MeldaRixServicesStorageAPIModelV2ResourceDeleteResourcesApiRequestModel>();
            foreach (var item in items)
            {
                payload.Add(new MeldaRixServicesStorageAPIModelV2ResourceDeleteResourcesApiRequestModel(item.Rid, item.Etag, false, false, null));
            }

            await this.ResourceApi.IoStorageApiV3ResourcesDeleteAsync(payload);
        }

        /// <summary>
        /// Returns only the edit URL from the edit spec, or null when the response is null; the
        /// legacy flag comes from the file rid.
        /// </summary>
        public async Task<string> Edit(string fileRid)
        {
            var request = new MeldaRixServicesStorageAPIModelV2ResourceEditGetEditSpecApiRequestModel(
                fileRid,
                fileRid.IsLeafResourceLegacyFile());
            var response = await this.EditApi.IoStorageApiV2EditPostAsync(request);

            return response?.EditUrl;
        }

        /// <summary>
        /// Builds a new SDK configuration on every call. It uses the base path for the current
        /// environment, or an empty one when none resolves, plus the current access token and the
        /// standard headers.
        /// </summary>
        private Configuration GetBffClientConfig()
        {
            if (this.currentTokenWrapper.TryGet(out OAuthToken token))
            {
                var baseUrl = OAuthHelper.GetDesktopNativeBffBaseUrl(SFEnvironment.CurrentEnvironment.Type);

                var config = new Configuration()
                {
                    BasePath = baseUrl ?? "",
                    AccessToken = token.AccessToken
                };

                this.AddStandardHeaders(config);
                return config;
            }

            // With no current token, no client can be built, so this throws instead of returning a
            // configuration.
            throw new ArgumentNullException(nameof(token));
        }

        /// <summary>
        /// Fills in identity and tool headers; the identity headers are added only when the app
        /// user and its account are both known.
        /// </summary>
        private void AddStandardHeaders(Configuration config)
        {
            const string toolName = "SFWindows";
            string version = Globals.ToolVersion ?? "0.0.0.0";

            User appUser = this.identityService.AppUser;
            if (appUser?.Account != null)
            {
                AddHeaderIfMissing(config, "AccountId", appUser.Account.Id);
                AddHeaderIfMissing(config, "UserId", appUser.Id);
                AddHeaderIfMissing(config, "Domain", appUser.Domain);
            }

            // Produces SFWindows/<version>  (<OS version>)  (<architecture>), with two spaces
            // before each parenthesis.
            AddHeaderIfMissing(config, "User-Agent", toolName + "/" + version + "  (" + Globals.OSversion + ")  (" + Globals.PlatformArchitecture + ")");
            AddHeaderIfMissing(config, "X-SFAPI-Tool", toolName);
            AddHeaderIfMissing(config, "X-SFAPI-ToolVersion", version);
            AddHeaderIfMissing(config, "X-SFAPI-DeviceId", MeldaRix.Client.Windows.Cbfs.Globals.EnsDeviceId);
            AddHeaderIfMissing(config, "X-CFWIN-RequestId", this.reportingService.RequestId);
        }

        /// <summary>
        /// Adds a header only when config, name and value are all present and the name is not
        /// already set, so an existing header keeps its value and a blank value adds nothing.
        /// </summary>
        private static void AddHeaderIfMissing(IReadableConfiguration config, string name, string value)
        {
            if (config == null || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (!config.DefaultHeaders.ContainsKey(name))
            {
                config.DefaultHeaders.Add(name, value);
            }
        }

        /// <summary>
        /// Builds the first-page request: Skip 0, sorted by CreatedDate, take items, for the
        /// folder's rid and legacy status. GetResources then advances Skip on this same object for
        /// later pages.
        /// </summary>
        private static MeldaRixServicesStorageAPIModelV3ResourceGetResourcesApiRequestModel CreateResourceRequestPayload(FileSystemOakwoodFolder folder, int take)
        {
            const int skip = 0;
            const string sortField = "CreatedDate";
            var request = new MeldaRixServicesStorageAPIModelV3ResourceGetResourcesApiRequestModel(
                skip,
                sortField,
                MeldaRixServicesStorageAPIModelV1ResourceSortDirection.NUMBER_1,
                take,
                false,
                folder.Rid,
                folder.IsLegacyContainer(),
                MeldaRixServicesStorageAPIModelV1ResourceDeletedResourceRetrievalType.NUMBER_0,
                null,
                false);

            // For client containers, the request also side-loads resources tagged client:entity
            // with the folder's rid, along with an empty container rid list.
            if (folder.ContainerType == ContainerType.Client)
            {
                request.SideLoadByAssociation = new MeldaRixServicesStorageAPIModelV3ResourceSideLoadByAssociationApiModel(null, null)
                {
                    ByContainerRIDs = new List<string>(),
                    ByTags = new MeldaRixServicesStorageAPIModelV2ResourceTagFiltersApiModel(null, null)
                    {
                        IncludeTags = new List<MeldaRixServicesStorageAPIModelV2ResourceTaggingTagAPIModel>()
                        {
                            new MeldaRixServicesStorageAPIModelV2ResourceTaggingTagAPIModel("client:entity", folder.Rid)
                        }
                    }
                };
            }

            return request;
        }
    }
}
