// Stand-in for the product's desktop BFF SDK models (MeldaRixDesktopBffSDK.Model), which are not in this repo.
using System;
using System.Collections.Generic;

namespace MeldaRixDesktopBffSDK.Model
{
    public enum MeldaRixServicesStorageAbstractV2ModelResourceType
    {
        NUMBER_0 = 0,
        NUMBER_1 = 1,
        NUMBER_2 = 2,
    }

    public enum MeldaRixServicesStorageAPIModelV1ResourceSortDirection
    {
        NUMBER_0 = 0,
        NUMBER_1 = 1,
    }

    public enum MeldaRixServicesStorageAPIModelV1ResourceDeletedResourceRetrievalType
    {
        NUMBER_0 = 0,
        NUMBER_1 = 1,
        NUMBER_2 = 2,
    }

    /// <summary>
    /// A resource (file = NUMBER_1, folder = NUMBER_2) with its place and version tag.
    /// </summary>
    public class MeldaRixServicesStorageAPIModelV2ResourceResourceWithPermissionApiResponseModel
    {
        public string Rid { get; set; }
        public string ParentRid { get; set; }
        public string Name { get; set; }
        public string Etag { get; set; }
        public MeldaRixServicesStorageAbstractV2ModelResourceType ResourceType { get; set; }
        public long Size { get; set; }
        public DateTime CreatedDate { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV1ResourceResourceWithPermissionApiResponseModel
    {
        public string Rid { get; set; }
        public string Name { get; set; }
        public string Etag { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV1ResourceResourcesListApiResponseModel
    {
        public List<MeldaRixServicesStorageAPIModelV2ResourceResourceWithPermissionApiResponseModel> Resources { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV2ResourceGetResourcesApiResponseModel
    {
        public List<MeldaRixServicesStorageAPIModelV2ResourceResourceWithPermissionApiResponseModel> Resources { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV2ResourceCreateResourceApiResponseModel
    {
        public MeldaRixServicesStorageAPIModelV2ResourceResourceWithPermissionApiResponseModel Resource { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV2ResourceTaggingTagAPIModel
    {
        public MeldaRixServicesStorageAPIModelV2ResourceTaggingTagAPIModel(string key = default, string value = default)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV2ResourceTagFiltersApiModel
    {
        public MeldaRixServicesStorageAPIModelV2ResourceTagFiltersApiModel(
            List<MeldaRixServicesStorageAPIModelV2ResourceTaggingTagAPIModel> includeTags = default,
            List<MeldaRixServicesStorageAPIModelV2ResourceTaggingTagAPIModel> excludeTags = default)
        {
            IncludeTags = includeTags;
            ExcludeTags = excludeTags;
        }

        public List<MeldaRixServicesStorageAPIModelV2ResourceTaggingTagAPIModel> IncludeTags { get; set; }
        public List<MeldaRixServicesStorageAPIModelV2ResourceTaggingTagAPIModel> ExcludeTags { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV3ResourceSideLoadByAssociationApiModel
    {
        public MeldaRixServicesStorageAPIModelV3ResourceSideLoadByAssociationApiModel(
            List<string> byContainerRIDs = default,
            MeldaRixServicesStorageAPIModelV2ResourceTagFiltersApiModel byTags = default)
        {
            ByContainerRIDs = byContainerRIDs;
            ByTags = byTags;
        }

        public List<string> ByContainerRIDs { get; set; }
        public MeldaRixServicesStorageAPIModelV2ResourceTagFiltersApiModel ByTags { get; set; }
    }

    /// <summary>
    /// A page request for the children of a folder.
    /// </summary>
    public class MeldaRixServicesStorageAPIModelV3ResourceGetResourcesApiRequestModel
    {
        public MeldaRixServicesStorageAPIModelV3ResourceGetResourcesApiRequestModel(
            int skip, string sortField, MeldaRixServicesStorageAPIModelV1ResourceSortDirection sortDirection, int take,
            bool includeDeleted, string rid, bool isLegacyContainer,
            MeldaRixServicesStorageAPIModelV1ResourceDeletedResourceRetrievalType deletedResourceRetrievalType,
            MeldaRixServicesStorageAPIModelV3ResourceSideLoadByAssociationApiModel sideLoadByAssociation = default,
            bool includeCapabilities = default)
        {
            Skip = skip;
            SortField = sortField;
            SortDirection = sortDirection;
            Take = take;
            IncludeDeleted = includeDeleted;
            Rid = rid;
            IsLegacyContainer = isLegacyContainer;
            DeletedResourceRetrievalType = deletedResourceRetrievalType;
            SideLoadByAssociation = sideLoadByAssociation;
            IncludeCapabilities = includeCapabilities;
        }

        public int Skip { get; set; }
        public string SortField { get; set; }
        public MeldaRixServicesStorageAPIModelV1ResourceSortDirection SortDirection { get; set; }
        public int Take { get; set; }
        public bool IncludeDeleted { get; set; }
        public string Rid { get; set; }
        public bool IsLegacyContainer { get; set; }
        public MeldaRixServicesStorageAPIModelV1ResourceDeletedResourceRetrievalType DeletedResourceRetrievalType { get; set; }
        public MeldaRixServicesStorageAPIModelV3ResourceSideLoadByAssociationApiModel SideLoadByAssociation { get; set; }
        public bool IncludeCapabilities { get; set; }
    }

    /// <summary>
    /// A page request for the versions of a file.
    /// </summary>
    public class MeldaRixServicesStorageAPIModelV3ResourceGetFileVersionsApiRequestModel : MeldaRixServicesStorageAPIModelV3ResourceGetResourcesApiRequestModel
    {
        public MeldaRixServicesStorageAPIModelV3ResourceGetFileVersionsApiRequestModel(
            int skip, string sortField, MeldaRixServicesStorageAPIModelV1ResourceSortDirection sortDirection, int take,
            bool includeDeleted, string rid, bool isLegacyFile,
            MeldaRixServicesStorageAPIModelV1ResourceDeletedResourceRetrievalType deletedResourceRetrievalType,
            MeldaRixServicesStorageAPIModelV3ResourceSideLoadByAssociationApiModel sideLoadByAssociation = default,
            bool includeCapabilities = default)
            : base(skip, sortField, sortDirection, take, includeDeleted, rid, isLegacyFile, deletedResourceRetrievalType, sideLoadByAssociation, includeCapabilities)
        {
        }
    }

    public class MeldaRixServicesStorageAPIModelV1CapabilitiesGetCapabilitiesApiRequestModel
    {
        public MeldaRixServicesStorageAPIModelV1CapabilitiesGetCapabilitiesApiRequestModel(string containerRid)
        {
            ContainerRid = containerRid;
        }

        public string ContainerRid { get; set; }
    }

    /// <summary>
    /// The capability names that hold for a container.
    /// </summary>
    public class MeldaRixServicesStorageAPIModelV1CapabilitiesGetCapabilitiesApiResponseModel
    {
        public string ContainerRid { get; set; }
        public List<string> Capabilities { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV2ResourceUploadGetUploadSpecApiRequestModel
    {
        public MeldaRixServicesStorageAPIModelV2ResourceUploadGetUploadSpecApiRequestModel(
            string parentRid, string method, string fileName, long fileSize, bool overwrite, string batchId,
            bool notify, string tool, bool raw, bool isVersioningEnabled, bool isLegacyContainer, string details = default)
        {
            ParentRid = parentRid;
            Method = method;
            FileName = fileName;
            FileSize = fileSize;
            Overwrite = overwrite;
            BatchId = batchId;
            Notify = notify;
            Tool = tool;
            Raw = raw;
            IsVersioningEnabled = isVersioningEnabled;
            IsLegacyContainer = isLegacyContainer;
            Details = details;
        }

        public string ParentRid { get; set; }
        public string Method { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public bool Overwrite { get; set; }
        public string BatchId { get; set; }
        public bool Notify { get; set; }
        public string Tool { get; set; }
        public bool Raw { get; set; }
        public bool IsVersioningEnabled { get; set; }
        public bool IsLegacyContainer { get; set; }
        public string Details { get; set; }
    }

    /// <summary>
    /// Where to send the file's bytes, and the resource the upload fills.
    /// </summary>
    public class MeldaRixServicesStorageAPIModelV1ResourceUploadGetUploadSpecApiResponseModel
    {
        public string Rid { get; set; }
        public string ChunkUri { get; set; }
        public string FinishUri { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV2ResourceUploadUploadedFileItem
    {
        public MeldaRixServicesStorageAPIModelV2ResourceUploadUploadedFileItem(
            string fileName, string fileRid, bool overwrite, bool notify, bool isVersioningEnabled, string details, bool isLegacyContainer)
        {
            FileName = fileName;
            FileRid = fileRid;
            Overwrite = overwrite;
            Notify = notify;
            IsVersioningEnabled = isVersioningEnabled;
            Details = details;
            IsLegacyContainer = isLegacyContainer;
        }

        public string FileName { get; set; }
        public string FileRid { get; set; }
        public bool Overwrite { get; set; }
        public bool Notify { get; set; }
        public bool IsVersioningEnabled { get; set; }
        public string Details { get; set; }
        public bool IsLegacyContainer { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV2ResourceUploadUploadCompleteApiRequestModel
    {
        public MeldaRixServicesStorageAPIModelV2ResourceUploadUploadCompleteApiRequestModel(
            string parentRid, MeldaRixServicesStorageAPIModelV2ResourceUploadUploadedFileItem file)
        {
            ParentRid = parentRid;
            File = file;
        }

        public string ParentRid { get; set; }
        public MeldaRixServicesStorageAPIModelV2ResourceUploadUploadedFileItem File { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV2ResourceUploadUploadCompleteApiResponseModel
    {
        public MeldaRixServicesStorageAPIModelV2ResourceResourceWithPermissionApiResponseModel Resource { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV1ResourceCreateResourceApiRequestModel
    {
        public MeldaRixServicesStorageAPIModelV1ResourceCreateResourceApiRequestModel(
            string parentRid, string name, MeldaRixServicesStorageAbstractV2ModelResourceType resourceType,
            string description, bool isLegacyContainer, bool? notify)
        {
            ParentRid = parentRid;
            Name = name;
            ResourceType = resourceType;
            Description = description;
            IsLegacyContainer = isLegacyContainer;
            Notify = notify;
        }

        public string ParentRid { get; set; }
        public string Name { get; set; }
        public MeldaRixServicesStorageAbstractV2ModelResourceType ResourceType { get; set; }
        public string Description { get; set; }
        public bool IsLegacyContainer { get; set; }
        public bool? Notify { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV1ResourceModifyResourcesApiRequestModel
    {
        public MeldaRixServicesStorageAPIModelV1ResourceModifyResourcesApiRequestModel(string rid, string name, string etag)
        {
            Rid = rid;
            Name = name;
            Etag = etag;
        }

        public string Rid { get; set; }
        public string Name { get; set; }
        public string Etag { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV3ResourceDownloadGetDownloadUrlApiRequestModel
    {
        public MeldaRixServicesStorageAPIModelV3ResourceDownloadGetDownloadUrlApiRequestModel(
            string parentRid, List<string> rids, string versionRid, bool redirect, bool audit, bool includeDeleted,
            bool isLegacyContainer, string details)
        {
            ParentRid = parentRid;
            Rids = rids;
            VersionRid = versionRid;
            Redirect = redirect;
            Audit = audit;
            IncludeDeleted = includeDeleted;
            IsLegacyContainer = isLegacyContainer;
            Details = details;
        }

        public string ParentRid { get; set; }
        public List<string> Rids { get; set; }
        public string VersionRid { get; set; }
        public bool Redirect { get; set; }
        public bool Audit { get; set; }
        public bool IncludeDeleted { get; set; }
        public bool IsLegacyContainer { get; set; }
        public string Details { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV1ResourceDownloadGetDownloadUrlApiResponseModel
    {
        public string DownloadUrl { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV2ResourceDeleteResourcesApiRequestModel
    {
        public MeldaRixServicesStorageAPIModelV2ResourceDeleteResourcesApiRequestModel(
            string rid, string etag, bool permanent, bool deleteAllVersions, string details)
        {
            Rid = rid;
            Etag = etag;
            Permanent = permanent;
            DeleteAllVersions = deleteAllVersions;
            Details = details;
        }

        public string Rid { get; set; }
        public string Etag { get; set; }
        public bool Permanent { get; set; }
        public bool DeleteAllVersions { get; set; }
        public string Details { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV2ResourceEditGetEditSpecApiRequestModel
    {
        public MeldaRixServicesStorageAPIModelV2ResourceEditGetEditSpecApiRequestModel(string rid, bool isLegacyFile)
        {
            Rid = rid;
            IsLegacyFile = isLegacyFile;
        }

        public string Rid { get; set; }
        public bool IsLegacyFile { get; set; }
    }

    public class MeldaRixServicesStorageAPIModelV2ResourceEditGetEditSpecApiResponseModel
    {
        public string EditUrl { get; set; }
    }
}
