using System.Net.Http;
using LanguageExt;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO.Analytics;
using TelvoLia.SDK.DTO.Auth;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.DTO.SharedResources;
using TelvoLia.SDK.DTO.Settings;
using TelvoLia.SDK.DTO.Dashboards;

namespace TelvoLia.SDK.Interfaces.ApiGW
{
    /// <summary>
    /// Contract for every call the client makes to the remote web API; disposing it ends use of the
    /// instance, so callers must not issue further requests after Dispose.
    /// </summary>
    public interface IApiGW : IDisposable
    {
        /// <summary>
        ///     The Server Url linked with the Api
        /// </summary>
        String ServerUrl { get; }

        /// <summary>
        ///     General Get
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="uri">RelativeUre pointing to the resource</param>
        /// <param name="authToken"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeout"></param>
        /// <param name="legacyAuthMethod"></param>
        /// <param name="portionDownloaded">Called when a portion of the response is downloaded. Useful to Refresh a progress bar</param>
        /// <returns></returns>
        Task<IDownloadResult> GetAsync(ILogger logger, string uri, string authToken, CancellationToken cancellationToken,
            int timeout = 20 * 60 * 1000, bool legacyAuthMethod = false, Action<int> portionDownloaded = null, string mimetypeByExtension = null);

        /// <summary>
        ///     General Get
        /// </summary>
        /// <typeparam name="TResult">Result type</typeparam>
        /// <param name="logger"></param>
        /// <param name="uri">RelativeUre pointing to the resource</param>
        /// <param name="authToken"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeout"></param>
        /// <param name="legacyAuthMethod"></param>
        /// <returns></returns>
        Task<TResult> GetAsync<TResult>(ILogger logger, string uri, string authToken, CancellationToken cancellationToken,
            int timeout = 20 * 60 * 1000, bool legacyAuthMethod = false);

        /// <summary>
        ///     General delete
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="uri">Relatvei URI pointing to the resource</param>
        /// <param name="authToken"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeout"></param>
        /// <param name="legacyAuthMode"></param>
        /// <returns></returns>
        Task<HttpResponseMessage> DeleteAsync(ILogger logger, string uri, string authToken, CancellationToken cancellationToken,
            int timeout = 20 * 60 * 1000, bool legacyAuthMode = false);

        /// <summary>
        /// Sends the request model as a PATCH body; when settings is null the serializer falls back
        /// to its own defaults, so pass settings when the server expects a particular casing or
        /// null handling. The default timeout of 20 * 60 * 1000 milliseconds is 1,200,000 ms, which
        /// is 20 minutes.
        /// </summary>
        Task<HttpResponseMessage> PatchAsync<TRequest>(ILogger logger, string uri, string authToken, TRequest requestModel,
            CancellationToken cancellationToken, int timeout = 20 * 60 * 1000,
            JsonSerializerSettings settings = null);

        /// <summary>
        ///     General Post
        /// </summary>
        /// <typeparam name="TRequest">Type of the Request model</typeparam>
        /// <typeparam name="TResult">Type of the Response model</typeparam>
        /// <param name="logger"></param>
        /// <param name="uri">Relative URI pointing to the resource</param>
        /// <param name="authToken"></param>
        /// <param name="requestModel">Request model</param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        Task<TResult> PostAsync<TRequest, TResult>(ILogger logger, string uri, string authToken, TRequest requestModel,
            CancellationToken cancellationToken, int timeout = 20 * 60 * 1000);

        /// <summary>
        ///     General Post
        /// </summary>
        /// <typeparam name="TRequest">Type of the Request model</typeparam>
        /// <param name="logger"></param>
        /// <param name="uri">Relative URI pointing to the resource</param>
        /// <param name="authToken"></param>
        /// <param name="requestModel">Request model</param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        Task<HttpResponseMessage> PostAsync<TRequest>(ILogger logger, string uri, string authToken, TRequest requestModel,
            CancellationToken cancellationToken, int timeout = 20 * 60 * 1000);

        /// <summary>
        ///     General Post
        /// </summary>
        /// <typeparam name="TResult">Result type</typeparam>
        /// <param name="logger"></param>
        /// <param name="uri">Relative URI pointing to the resource</param>
        /// <param name="authToken"></param>
        /// <param name="requestContent">Request Content</param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeout"></param>
        /// <param name="legacyAuthMode"></param>
        /// <returns></returns>
        Task<TResult> PostAsync<TResult>(ILogger logger, string uri, string authToken, HttpContent requestContent,
            CancellationToken cancellationToken, int timeout = 20 * 60 * 1000, bool legacyAuthMode = false);

        /// <summary>
        ///     General Post without a body result
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="uri">Relative URI pointing to the resource</param>
        /// <param name="authToken"></param>
        /// <param name="requestContent">Request Content</param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeout"></param>
        /// <param name="legacyAuthMode"></param>
        /// <returns></returns>
        Task PostWithoutResponseAsync(ILogger logger, string uri, string authToken, HttpContent requestContent,
            CancellationToken cancellationToken, int timeout = 20 * 60 * 1000, bool legacyAuthMode = false);

        /// <summary>
        ///     General Put
        /// </summary>
        /// <typeparam name="TRequest">Type of the request mode</typeparam>
        /// <param name="logger"></param>
        /// <param name="uri"></param>
        /// <param name="authToken"></param>
        /// <param name="requestModel">Request model</param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        Task<HttpResponseMessage> PutAsync<TRequest>(ILogger logger, string uri, string authToken, TRequest requestModel,
            CancellationToken cancellationToken, int timeout = 20 * 60 * 1000);

        /// <summary>
        /// Deletes one response of one form; both ids are server ids, so a response that exists
        /// only offline cannot be deleted through this call. The raw HttpResponseMessage is
        /// returned, leaving the caller to check the status code and dispose the message.
        /// </summary>
        Task<HttpResponseMessage> DeleteFormResponseAsync(ILogger logger, long formId, long responseId,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Request a specific Response from the API
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="responseId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <remarks>
        ///     When a Response is available remotely, use this method to (re)build the full response, so it can be
        ///     downloaded to the Client App
        /// </remarks>
        Task<ResponseUrlDTO> GetFormResponseUrlAsync(ILogger logger, long responseId, CancellationToken cancellationToken);

        /// <summary>
        ///     Get a form response.
        ///     Does not generate a downloadable.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="responseId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ResponseDTO> GetFormResponseAsync(ILogger logger, long responseId, CancellationToken cancellationToken);

        /// <summary>
        ///     Download a Response file as a Stream
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="responseId"></param>
        /// <param name="questionId"></param>
        /// <param name="answerId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<IDownloadResult> DownloadResponseFileAsync(ILogger logger, string responseId, int questionId, int answerId,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Request Authentication settings
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="authToken"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<AuthSettingsDTO> GetAuthSettingsAsync(ILogger logger, string authToken, CancellationToken cancellationToken);

        /// <summary>
        ///     Get the Contact Manager Column definition
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="modelId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<DataModelColumnsDTO> GetContactManagerColumnsAsync(ILogger logger, long modelId, CancellationToken cancellationToken);

        /// <summary>
        ///     Get Contact Manager deleted Rows
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="modelId"></param>
        /// <param name="snapshot"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<DataModelDeletedRowsDTO> GetContactManagerDeletedValuesAsync(ILogger logger, long modelId, long snapshot,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Get Contact Manager Rows
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="modelId"></param>
        /// <param name="snapshot"></param>
        /// <param name="limit">Restrict amount of rows returned</param>
        /// <param name="sinceId">Last sent RowId</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        TryAsync<DataModelRowsDTO> GetContactManagerValuesAsync(ILogger logger, long modelId, long snapshot, int limit,
            long sinceId, CancellationToken cancellationToken);


        /// <summary>
        /// Column definitions for a view rather than a model; the id passed here is a view id and
        /// must not be confused with a model id.
        /// </summary>
        Task<DataModelColumnsDTO> GetContactManagerViewColumnsAsync(ILogger logger, long viewId,
            CancellationToken cancellationToken);

        /// <summary>
        /// Rows deleted from the view since the given snapshot, so the caller can remove them from
        /// its local copy during sync.
        /// </summary>
        Task<DataModelDeletedRowsDTO> GetContactManagerViewDeletedValuesAsync(ILogger logger, long viewId, long snapshot,
            CancellationToken cancellationToken);

        /// <summary>
        /// Paged rows for a view: limit caps the page size and sinceId is the last row id already
        /// received, so passing the highest id from one page asks for the next page. Failures are
        /// captured in the TryAsync result instead of being thrown.
        /// </summary>
        TryAsync<DataModelRowsDTO> GetContactManagerViewValuesAsync(ILogger logger, long viewId, long snapshot, int limit,
            long sinceId, CancellationToken cancellationToken);

        /// <summary>
        /// Rows of a model that match the criteria; errors come back inside the TryAsync result, so
        /// the caller must match on it rather than wrap the call in try/catch.
        /// </summary>
        TryAsync<DataModelRowsDTO> GetFilteredModelValuesAsync(ILogger logger, DataModelCriteriaDTO dataModelCriteriaDTO,
            long modelId, CancellationToken cancellationToken);

        /// <summary>
        /// Same as the model filter, but the id refers to a view.
        /// </summary>
        TryAsync<DataModelRowsDTO> GetFilteredViewValuesAsync(ILogger logger, DataModelCriteriaDTO dataModelCriteriaDTO,
            long viewId, CancellationToken cancellationToken);

        /// <summary>
        ///     Get a single Form
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="formId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<FormDTO> GetFormAsync(ILogger logger, long formId, CancellationToken cancellationToken);

        /// <summary>
        ///     Get a json document with a user's result total and averages per KPI
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="responseId">Given form response</param>
        /// <param name="resultsUrl">The results_url from the response object</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ResultsDTO> GetFormResponseResultsAsync(ILogger logger, long responseId, Option<string> resultsUrl,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Get a json document with a user's result total and averages per KPI
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="responseId"></param>
        /// <param name="resultsUrl"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<String> GetFormResponseResultsAsStringAsync(ILogger logger, long responseId, Option<string> resultsUrl,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Fetches responses for a given form
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="formId"></param>
        /// <param name="limit"></param>
        /// <param name="offset"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ResponsesDTO> GetFormResponsesAsync(ILogger logger, long formId, int limit, int offset, CancellationToken cancellationToken);

        /// <summary>
        ///     Get Many Forms
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="onlyOffline">Only Get Offline Forms</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<FormsDTO> GetFormsAsync(ILogger logger, bool onlyOffline, CancellationToken cancellationToken);

        /// <summary>
        ///     Get Form definitions modified since a given sync version
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="clientFormsDTO">Client sync version</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <remarks>
        ///     This is used mainly when a client performs SyncDown
        /// </remarks>
        TryAsync<FormsModifiedDTO> GetFormsModifiedAsync(ILogger logger, ClientFormsDTO clientFormsDTO,
            CancellationToken cancellationToken);


        /// <summary>
        ///     Get All Columns from a given custom model defintiion
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="modelId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<DataModelColumnsDTO> GetModelColumnsAsync(ILogger logger, long modelId, CancellationToken cancellationToken);

        /// <summary>
        ///     Get deleted rows for a given custom model
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="modelId"></param>
        /// <param name="snapshot"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<DataModelDeletedRowsDTO> GetModelDeletedValuesAsync(ILogger logger, long modelId, long snapshot,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Get filteredrows
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="modelId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        TryAsync<DataModelFilteredRowIdsDTO> GetModelFilteredRowIdsAsync(ILogger logger, long modelId, CancellationToken cancellationToken);


        /// <summary>
        ///     Get Values for a given custom model definition
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="modelId"></param>
        /// <param name="snapshot">Sync snapshot</param>
        /// <param name="limit">Restrict rows returned</param>
        /// <param name="sinceId">Last sent RowId</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<DataModelRowsDTO> GetModelValuesAsync(ILogger logger, long modelId, long snapshot, int limit, long sinceId,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Get Modified Contact Managers
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="requestDto"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ModifiedModelsDTO> GetModifiedContactManagersAsync(ILogger logger, ClientModelsDTO requestDto,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Get Modified Models
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="requestDto"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ModifiedModelsDTO> GetModifiedModelsAsync(ILogger logger, ClientModelsDTO requestDto,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Get the expected Portal auth settings without authentication. Will eventually query which API version is at this
        ///     address and return the appropriate response.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="portalId"></param>
        /// <param name="authToken"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<PortalAuthSettingsDTO> GetPortalAuthSettingsAsync(ILogger logger, long portalId, string authToken, CancellationToken cancellationToken);
        
        /// <summary>
        ///     Returns the metadata from WorldCloud resources, for those the user has added to his offline space.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="syncVersion"></param>
        /// <param name="authToken"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ResourcesDTO> GetResourcesMetadataAsync(ILogger logger, string syncVersion, string authToken, CancellationToken cancellationToken);

        /// <summary>
        ///     Returns information about the available downloads for a given response
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="responseId"></param>
        /// <param name="attachmentsUrl"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ResponseFilesDTO> GetResponseFilesMetadataAsync(ILogger logger, long responseId, Option<string> attachmentsUrl, CancellationToken cancellationToken);

        /// <summary>
        ///     Return a response online idy, given a valid offline id
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="offlineId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ResponseIdDTO> GetResponseOnlineIdAsync(ILogger logger, string offlineId, CancellationToken cancellationToken);

        /// <summary>
        ///     Get a single task
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="taskId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<TaskDTO> GetTaskAsync(ILogger logger, long taskId, CancellationToken cancellationToken);

        /// <summary>
        ///     Get a single task definition
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="taskDefinitionId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<TaskDefinitionDTO> GetTaskDefinitionAsync(ILogger logger, long taskDefinitionId, CancellationToken cancellationToken);

        /// <summary>
        ///     Get paginated taskDefinitions
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="limit"></param>
        /// <param name="offset"></param>
        /// <param name="includeFormsMetadata"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<TaskDefinitionsDTO> GetTaskDefinitionsAsync(ILogger logger, int limit, int offset, bool includeFormsMetadata,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Get Tasks given a task Definition Id
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="taskDefinitionId"></param>
        /// <param name="excludeClosed"></param>
        /// <param name="limit"></param>
        /// <param name="offset"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <remarks>
        ///     Passing in a Zero taskDefinitionId will return the tasks given to the user
        /// </remarks>
        Task<TasksDTO> GetTasksAsync(ILogger logger, long taskDefinitionId, bool excludeClosed, int limit, int offset,
            CancellationToken cancellationToken);

        /// <summary>
        /// Maps a task offline id to its server id; None means the server has no task for that
        /// offline id, for example when it has not been uploaded yet.
        /// </summary>
        Task<Option<long>> GetTaskOnlineId(ILogger logger, string taskOfflineId, CancellationToken cancellationToken);

        /// <summary>
        ///     Get the necessary user information placeholder managers
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<UserDTO> GetUserInfoAsync(ILogger logger, CancellationToken cancellationToken);

        /// <summary>
        ///     Get a User PortalSettings
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="syncVersion"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<PortalSettingsDTO> GetUserPortalSettingsAsync(ILogger logger, string syncVersion, CancellationToken cancellationToken);

        /// <summary>
        /// Downloads the portal logo from the given address and returns its raw bytes.
        /// </summary>
        Task<byte[]> GetPortalLogoAsync(ILogger logger, string logoUrl, CancellationToken cancellationToken);


        /// <summary>
        ///     Get All columns from a given view
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="viewId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<DataModelColumnsDTO> GetViewColumnsAsync(ILogger logger, long viewId, CancellationToken cancellationToken);

        /// <summary>
        ///     Get deleted rows for a given view
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="viewId"></param>
        /// <param name="snapshot"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<DataModelDeletedRowsDTO> GetViewDeletedValuesAsync(ILogger logger, long viewId, long snapshot,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Get filtered view row ids
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="viewId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        TryAsync<DataModelFilteredRowIdsDTO> GetViewFilteredRowIdsAsync(ILogger logger, long viewId, CancellationToken cancellationToken);

        /// <summary>
        ///     Get values for a given view and column definition
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="viewId"></param>
        /// <param name="snapshot"></param>
        /// <param name="limit"></param>
        /// <param name="sinceId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<DataModelRowsDTO> GetViewValuesAsync(ILogger logger, long viewId, long snapshot, int limit, long sinceId,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Update a single task
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="taskId"></param>
        /// <param name="taskPartialUpdateDTO"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task PartialUpdateTaskAsync(ILogger logger, long taskId, TaskDTO taskPartialUpdateDTO, CancellationToken cancellationToken);

        /// <summary>
        ///     Remind Password Request
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="portalId"></param>
        /// <param name="username"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HttpResponseMessage> RemindPasswordAsync(ILogger logger, long portalId, string username, CancellationToken cancellationToken);

        /// <summary>
        ///     Sign in to TelvoLia Mobile API
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="portalId"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="refreshToken"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<SignInResponseDTO> SignInAsync(ILogger logger, long portalId, string username, string password, string refreshToken,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Invokes the logout route to destroy the client application session on the server, with no validation as to the
        ///     outcome
        /// </summary>
        /// <returns></returns>
        Task<bool> SignOutAsync(ILogger logger, CancellationToken cancellationToken);

        /// <summary>
        ///     Attempt to renew the authentication token
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="portalId"></param>
        /// <param name="refreshToken"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<SignInResponseDTO> RefreshTokenAsync(ILogger logger, long portalId, string refreshToken,
            CancellationToken cancellationToken);

        /// <summary>
        ///     General purpose
        /// </summary>
        /// <typeparam name="TResult">The operation desired result</typeparam>
        /// <param name="logger"></param>
        /// <param name="uri">REST API Relatvie Path</param>
        /// <param name="authToken"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        TryAsync<TResult> TryGetAsync<TResult>(
            ILogger logger,
            string uri,
            string authToken,
            CancellationToken cancellationToken,
            int timeout = 20 * 60 * 1000
        );

        /// <summary>
        /// POST variant that captures failures in the TryAsync result instead of throwing; the
        /// default timeout is 20 minutes, expressed in milliseconds.
        /// </summary>
        TryAsync<TResult> TryPostAsync<TRequest, TResult>(ILogger logger, string uri, string authToken, TRequest requestModel,
            CancellationToken cancellationToken, int timeout = 20 * 60 * 1000);

        /// <summary>
        ///     Unassigns a task from a given contact
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="taskId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task UnassignTaskAsync(ILogger logger, long taskId, CancellationToken cancellationToken);

        /// <summary>
        ///     ReAssign Task to a Different contact
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="taskId"></param>
        /// <param name="contactId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task ReassignTaskAsync(ILogger logger, long taskId, long contactId, CancellationToken cancellationToken);

        /// <summary>
        ///     Change the due date of a given task
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="taskId"></param>
        /// <param name="date"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task ChangeTaskDueDateAsync(ILogger logger, long taskId, DateTimeOffset date, CancellationToken cancellationToken);

        /// <summary>
        ///     Update a given Form Response previously uploaded
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="onlineId"></param>
        /// <param name="requestModel"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <remarks>
        ///     Must have a server generated ID to be able to perform such operations
        /// </remarks>
        Task UpdateFormResponseAsync(ILogger logger, long onlineId, ClientResponseDTO requestModel, CancellationToken cancellationToken);

        /// <summary>
        ///     Request password Update
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="newPassword"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HttpResponseMessage> UpdatePasswordAsync(ILogger logger, string newPassword, CancellationToken cancellationToken);

        /// <summary>
        ///     Update a given task
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="taskDTO"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task UpdateTaskAsync(ILogger logger, TaskDTO taskDTO, CancellationToken cancellationToken);

        /// <summary>
        ///     Create a Task Scheduled for a given contact
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="taskCreateDTO"></param>
        /// <param name="TaskDefinitionId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<TaskDTO> CreateTaskAsync(ILogger logger, TaskCreateDTO taskCreateDTO, long TaskDefinitionId, CancellationToken cancellationToken);

        /// <summary>
        ///     Upload Form results
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="formId"></param>
        /// <param name="requestModel"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <remarks>
        ///     This will return a ResponseId instance, which contains the provisioned server id.
        ///     Note that this upload will not assign any of the referenced files: this will be done as a second step
        /// </remarks>
        Task<ResponseIdDTO> UploadFormResultsAsync(ILogger logger, long formId, ClientResponseDTO requestModel,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Upload log file to server - complete replacement
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="deviceId"></param>
        /// <param name="logFileName"></param>
        /// <param name="fileData"></param>
        /// <param name="mimeType"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task UploadLogAsync(ILogger logger, string deviceId, string logFileName, byte[] fileData, string mimeType,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Upload File to server as temporary file / Insert file
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="answerId"></param>
        /// <param name="questionId"></param>
        /// <param name="offlineRespondentId"></param>
        /// <param name="imageDrawing"></param>
        /// <param name="clientId"></param>
        /// <param name="fileName"></param>
        /// <param name="fileData"></param>
        /// <param name="mimeType"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<TemporaryFileDTO> UploadResultsTemporaryFilesAsync(ILogger logger, long answerId, long questionId, string offlineRespondentId, string imageDrawing, string clientId,
            string fileName, byte[] fileData, string mimeType, CancellationToken cancellationToken);



        /// <summary>
        /// Failures while fetching dashboards are returned inside the TryAsync result rather than
        /// thrown.
        /// </summary>
        TryAsync<ReportsTO> GetDashboardsAsync(ILogger logger, CancellationToken cancellationToken);

        /// <summary>
        /// Sends the user's chosen language to the server.
        /// </summary>
        Task SetUserLanguageAsync(ILogger logger, string language, CancellationToken cancellationToken);
        /// <summary>
        /// Fetches management rules for a set of task definitions in a single request, using the
        /// ids carried in the DTO.
        /// </summary>
        Task<TaskDefinitionsMetaDTO> GetTaskDefinitionsManagementRulesAsync(ILogger logger, TaskDefinitionIdsDTO taskDefinitionIdsDTO, CancellationToken cancellationToken);
        /// <summary>
        /// Returns the assignee values available for filtering tasks, according to the request
        /// criteria.
        /// </summary>
        Task<TaskAssigneeFilterValuesDTO> GetAssigneesAsync(ILogger logger, TaskAssigneeFilterValuesRequestDTO taskAssigneeFilterValuesRequestDTO, CancellationToken cancellationToken);
        /// <summary>
        /// Contact filters defined on one task definition.
        /// </summary>
        Task<ContactFiltersDTO> GetTaskDefinitionContactFiltersAsync(ILogger logger, long taskDefinitionId, CancellationToken cancellationToken);
        /// <summary>
        /// Values for one contact filter, narrowed by the criteria.
        /// </summary>
        Task<ContactFilterRowsDTO> GetTaskDefinitionContactFilterValuesAsync(ILogger logger, long contactFilterId, ContactFilterCriteriaDTO contactFilterCriteriaDTO, CancellationToken cancellationToken);

        /// <summary>
        /// Contacts that belong to a task definition and match the filter criteria, returned as
        /// data model rows.
        /// </summary>
        Task<DataModelRowsDTO> GetTaskDefinitionContactsAsync(ILogger logger, ContactFilterCriteriaDTO contactFilterCriteriaDTO,
            long taskDefinitionid, CancellationToken cancellationToken);

        /// <summary>
        /// Searches tasks the user manages, which may differ from the tasks assigned to the user.
        /// </summary>
        Task<TasksDTO> GetManagedTasksAsync(ILogger logger, TasksSearchDTO tasksSearchDTO, CancellationToken cancellationToken);

        /// <summary>
        /// Paged history of one task, with limit as the page size and offset as the number of
        /// entries to skip.
        /// </summary>
        Task<TaskHistoriesDTO> GetTaskHistory(ILogger logger, long taskId, int limit, long offset, CancellationToken cancellationToken);
        /// <summary>
        /// Values already used for one task property, paged by limit and offset and narrowed by the
        /// query text.
        /// </summary>
        Task<TaskPropertyExistingValuesDTO> GetTasksPropertyValues(ILogger logger, long taskPropertyId, int limit, long offset, string query,
            CancellationToken cancellationToken);
        /// <summary>
        /// Reports sync information to the server and returns what the server created for it.
        /// </summary>
        Task<SyncCreateResponseDTO> UploadSyncInfo(ILogger logger, SyncCreateDTO syncCreateDTO, CancellationToken cancellationToken);

        /// <summary>
        /// Permissions of the current user on one task definition.
        /// </summary>
        Task<TaskPermitsDTOV3> GetTaskDefinitionPermissons(ILogger logger, long taskDefinitionId, CancellationToken cancellationToken);
        /// <summary>
        /// Availability of a single named feature.
        /// </summary>
        Task<FeatureDTO> GetFeatureAvailability(ILogger logger, string featureName, CancellationToken cancellationToken);
        /// <summary>
        /// Availability of several features, all passed in one string.
        /// </summary>
        Task<FeaturesDTO> GetFeaturesAvailability(ILogger logger, string featureNames, CancellationToken cancellationToken);
        /// <summary>
        /// Sends an analytics event. Unlike the other members, the event comes before the logger in
        /// the parameter list.
        /// </summary>
        Task SendGA4Event(GA4Event @event, ILogger logger, CancellationToken cancellationToken);
    }

    /// <remarks>
    ///     Interface to improve testability of the download result
    /// </remarks>
    public interface IDownloadResult
    {
        /// <summary>
        /// HTTP status code of the download.
        /// </summary>
        int StatusCode { get; }
        /// <summary>
        /// MIME type of the downloaded content.
        /// </summary>
        string MimeType { get; }
        /// <summary>
        /// Content-Disposition header value, which can carry the server-side file name.
        /// </summary>
        string ContentDisposition { get; }
        /// <summary>
        /// Downloaded body as bytes.
        /// </summary>
        byte[] Data { get; }
        /// <summary>
        /// When true, the caller should not cache Data.
        /// </summary>
        bool DoNotCacheResult { get; }
    }
}
