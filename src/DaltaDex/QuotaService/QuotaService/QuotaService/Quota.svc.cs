/*
 * Declares a WCF contract served over HTTP GET, where each operation's URI template maps
 * query-string values onto parameters by name; sessions are refused, so each request stands alone.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data.Linq;
using System.Data.Common;
using user;

namespace QuotaService
{
    /// <summary>
    /// Unknown is listed first, so it holds zero and is what a default ProfileStatus holds.
    /// </summary>
    public enum ProfileStatus
    {
        Unknown,
        Active,
        Inactive
    }

    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IQuota
    {
        [OperationContract]
        [WebGet(UriTemplate = "helloworld")]
        QuotaFullScanStatus HelloWorld();

        [OperationContract]
        [WebGet(UriTemplate = "start")]
        QuotaFullScanStatus Start();

        [OperationContract]
        [WebGet(UriTemplate = "fullscanstartonce")]
        QuotaFullScanStatus FullScanStartOnce();

        [OperationContract]
        [WebGet(UriTemplate = "fullactivescanstartonce")]
        QuotaFullScanStatus FullActiveScanStartOnce();

        /// <summary>
        /// UserGuid arrives as raw text, whereas GetUserSize gets its query value already converted
        /// to a Guid.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "fullscanstartuser?user={UserGuid}")]
        QuotaFullScanStatus FullScanStartUser(string UserGuid);

        [OperationContract]
        [WebGet(UriTemplate = "fullscanstartdomain?domain={DomainId}")]
        QuotaFullScanStatus FullScanStartDomain(string DomainId);

        [OperationContract]
        [WebGet(UriTemplate = "folderscanstartonce")]
        user.Result FolderScanStartOnce();

        [OperationContract]
        [WebGet(UriTemplate = "user?id={UserGuid}")]
        QuotaActivityResult GetUserSize(Guid UserGuid);

        /// <summary>
        /// Wrapped body style returns the Result inside a wrapper element, serialized as XML.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "fullpath?etag={etag}&size={size}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        user.Result GetFullPathByEtagSize(string etag, long size);

        /// <summary>
        /// Uses the same query shape and XML wrapping as fullpath, so a client can send both the
        /// same etag and size.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "delete?etag={etag}&size={size}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        user.Result DeleteByEtagSize(string etag, long size);
    }
}
