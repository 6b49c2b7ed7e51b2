/*
 * Maps synchronization DTOs from the server into local entity objects for settings, custom links,
 * forms, resources, data models, responses, attachments and tasks, and maps local tasks and
 * responses back into DTOs for upload. Every method is static and keeps no mutable state. The only
 * shared fields are read-only serializer settings, cached Type objects and the invariant culture.
 * Local dates are held as tick counts where 0 means no value, and the reverse conversions turn
 * non-positive ticks back into null. Data model rows go through ParseFieldValueByBaseType, and
 * partial task uploads copy only the named properties by reflection through GetTaskPropValue.
 */
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.SharedResources;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.Tasks;
using ValueType = TelvoLia.SDK.DTO.ValueType;
using static TelvoLia.SDK.DAL.Extensions.DataModelRelatedExtensions;
using static TelvoLia.Common.Extensions.CryptoExtensions;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.Synchronization.DataFlow;
using TelvoLia.Common.Extensions;
using Serilog;
using LanguageExt.UnsafeValueAccess;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.DTO.Settings;
using TelvoLia.SDK.DTO.SharedResources;
using ResultDTO = TelvoLia.SDK.DTO.Forms.ResultDTO;

namespace TelvoLia.SDK.Synchronization
{
    public static class DTOTransformations
    {
        /// <summary>
        /// Camel-case contract resolver, so serialized property names start lower-case; used when
        /// storing data model filters as JSON text.
        /// </summary>
        private static readonly JsonSerializerSettings _serializerSettings = new Newtonsoft.Json.JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };
        /// <summary>
        /// Cached for the reflection in TaskToDTOPartial, which reads each changed property from
        /// MyTask and writes the TaskDTO property with the same name.
        /// </summary>
        private static readonly Type TaskDtoType = typeof(TaskDTO);
        private static readonly Type TaskType = typeof(MyTask);

        /// <summary>
        /// Flattens portal settings and the user into one SyncSettings row, plus custom link and
        /// translation rows, inside a SettingsSyncContext. Values that may be absent get fixed
        /// defaults: uploading single responses defaults to allowed, autosave to off, clean-up to
        /// NEVER, user id to 0, and the file TTL to TimeSpan.MaxValue.Days (10675199), the largest
        /// day count a TimeSpan can hold. syncDateTime is stored unchanged as LastSynced.
        /// </summary>
        public static SettingsSyncContext DTOsToSyncSettings(PortalSettingsDTO portal, UserDTO user, long syncDateTime)
        {
            if (portal == null)
            {
                throw new ArgumentNullException(nameof(portal));
            }
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            // A tab is visible only when its tab object is present, and its name is null
            // otherwise; e.g. with Forms and Tasks present but Dashboards missing,
            // DashboardsTabVisible is false and DashboardsTabName null. Supported languages are
            // joined with commas, so ["en","de"] is stored as "en,de", and a missing logo gives
            // empty URL and version strings.
            var settings = new SyncSettings
            {
                 AccountLanguage = user.Lang,
                 AllowPin = portal.AllowPin.Value,
                 AllowUploadSingleResponse = portal.AllowUploadSingleResponse.Match(val => val, () => true),
                 AutosaveResponses = portal.AutosaveResponses.Match(val => val, () => false),
                 CleanUpRule = portal.GC.CleanUpRule.Match(val => val, () => CleanupRules.NEVER),
                 NativeAppColor = portal.NativeAppColor,
                 DefaultLanguage = portal.Languages.DefaultLanguage,
                 DownloadFiles = portal.DownloadFiles.Value,
                 FormsTabName = portal. Tabs.Forms?.Name,
                 HideCompleted = portal.HideCompleted.Value, 
                 LastSynced = syncDateTime,
                 LogoUrl = portal.Logo != null ? portal.Logo.Url : string.Empty,
                 LogoVersion = portal.Logo != null ? portal.Logo.Version : string.Empty,
                 SupportedLanguages = string.Join(",", portal.Languages.SupportedLanguages),
                 TasksTabName = portal.Tabs.Tasks?.Name,
                 DashboardsTabName = portal.Tabs.Dashboards?.Name,
                 UploadedFilesTtlInDays = portal.GC.TtlInDays.Match(val => val, () => TimeSpan.MaxValue.Days),
                 Login = user.Login,
                 ContactId = user.ContactId.Value,
                 FormsTabVisible = portal.Tabs.Forms != null,
                 TasksTabVisible = portal.Tabs.Tasks != null,
                 DashboardsTabVisible = portal.Tabs.Dashboards != null,
                 LoginExpirationTimeout = portal.LoginExpiration?.Offline?.Inactivity,
                 UserId = user.Id.Match( e => e, ()=> 0),
                 TimeZoneId = portal.TimeZoneId
            };

            // Both arrays come from the same DTO array; translation rows point at their link
            // through the link Id, which CustomLink stores as LinkId.
            var customLinks = DTOToCustomLinks(portal.CustomLinks);
            var customLinksTranslations = DTOToCustomLinksTranslations(portal.CustomLinks);

            return new SettingsSyncContext
            {
                Settings = settings,
                CustomLinks = customLinks,
                CustomLinksTranslations = customLinksTranslations
            };
        }

        /// <summary>
        /// A link whose Label holds two entries, say en and fr, yields two rows sharing its
        /// CustomLinkId, and a link with an empty Label yields none.
        /// </summary>
        private static CustomLinkTranslation[] DTOToCustomLinksTranslations(CustomLinkDTO[] customLinks)
        {
            // Builds one translation row for each label language of each link. A null links array
            // gives an empty result, as Bind treats it as empty.
            return customLinks
                .Bind(link => link.Label
                    .Map(e => new CustomLinkTranslation
                    {
                        CustomLinkId = link.Id,
                        Language = e.Language,
                        Value = e.Value
                    }))
                .ToArray();
        }

        /// <summary>
        /// One CustomLink per DTO in input order, holding only id and URL; label text lives in the
        /// rows from DTOToCustomLinksTranslations.
        /// </summary>
        public static CustomLink[] DTOToCustomLinks(CustomLinkDTO[] customLinks)
        {
            if (customLinks == null)
            {
                return Array.Empty<CustomLink>();
            }

            return customLinks
                .Map(e => new CustomLink
                {
                    LinkId = e.Id,
                    Url = e.Url
                })
                .ToArray();
        }

        /// <summary>
        /// Builds a local Form row with Status Incomplete and NewVersionAvailable false;
        /// taskDefinitionBound is stored as given. formDTO.Settings is dereferenced for the
        /// permission and limit fields, so it must be present.
        /// </summary>
        public static Form DTOToForm(FormDTO formDTO, bool taskDefinitionBound)
        {
            if (formDTO == null)
            {
                throw new ArgumentNullException(nameof(formDTO));
            }

            // A missing availability or visibility window becomes 0 ticks for both of its ends.
            var startDate = formDTO.Available?.From.Ticks ?? 0;
            var endDate = formDTO.Available?.To.Ticks ?? 0;
            var visibilityStartDate = formDTO.Settings?.Visible?.From.Ticks ?? 0;
            var visibilityEndDate = formDTO.Settings?.Visible?.To.Ticks ?? 0;
            var title = formDTO.Title.WithoutHtmlTags;

            // Absent options fall back to FormId -1, ResponsesCount 0, SingleVoting false, and
            // ResponsesLimit int.MaxValue, the highest int value.
            return new Form
            {
                AllowCopyResponses = formDTO.Settings!.AllowCopyResponses.GetValueOrDefault(),
                AllowDeleteResponses = formDTO.Settings.AllowDeleteResponses.GetValueOrDefault(),
                AllowEditResponses = formDTO.Settings.AllowEditResponses.GetValueOrDefault(),
                FormId = formDTO.Id.Match(val => val, () => -1),
                StartDate = startDate,
                EndDate = endDate,
                VisibilityStartDate = visibilityStartDate,
                VisibilityEndDate = visibilityEndDate,
                Title = title,
                Version = formDTO.Version,
                ResponsesCount = formDTO.Settings.ResponsesCount.Match(val => val, () => 0),
                ResponsesLimit = formDTO.Settings.ResponsesLimit.Match(val => val, () => int.MaxValue),
                SingleVoting = formDTO.Settings.SingleVoting.Match(val => val, () => false),
                Status = FormStatus.Incomplete,
                TaskDefinitionBound = taskDefinitionBound,
                NewVersionAvailable = false
            };
        }

        /// <summary>
        /// Maps a form resource to a row tied to formId and version. version must be non-null and
        /// non-empty: null throws ArgumentNullException and an empty string throws
        /// ArgumentException.
        /// </summary>
        public static FormResource DTOToFormResource(ResourceDTO resource, long formId, string version)
        {
            if (resource == null)
            {
                throw new ArgumentNullException(nameof(resource));
            }
            
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }
            
            if (string.IsNullOrEmpty(version))
            {
                throw new ArgumentException("version can't be empty");
            }
            
            // LocalPath is the SHA1Hash of the UTF-8 bytes of Path, so it depends only on the
            // path: the same path always gives the same LocalPath, whatever the form or version.
            return new FormResource 
            {                
                FormId = formId,
                LocalPath = System.Text.Encoding.UTF8.GetBytes(resource.Path).SHA1Hash,
                Path = resource.Path,
                FormVersion = version
            };
        }

        /// <summary>
        /// Works like DTOToFormResource, with the same version checks and LocalPath rule, but the
        /// row is not tied to a form.
        /// </summary>
        public static SharedResource DTOToSharedResource(ResourceDTO resource, string version)
        {
            if (resource == null)
            {
                throw new ArgumentNullException(nameof(resource));
            }
            
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }
            
            if (string.IsNullOrEmpty(version))
            {
                throw new ArgumentException("version can't be empty");
            }
            
            return new SharedResource 
            {                
                LocalPath = System.Text.Encoding.UTF8.GetBytes(resource.Path).SHA1Hash,
                Path = resource.Path,
                Version = version
            };
        }

        /// <summary>
        /// Copies model metadata into a DataModel row. Missing ViewId, Snapshot and Amount take
        /// their type defaults, so a missing ViewId is 0, the no-view case that
        /// DTOToDataModelColumn checks.
        /// </summary>
        public static DataModel DTOToDataModel(ModifiedModelDTO dataModelDTO)
        {
            if (dataModelDTO == null)
            {
                throw new ArgumentNullException(nameof(dataModelDTO));
            }

            // Filters are kept as camel-case JSON text rather than as objects.
            var serializedFilters = JsonConvert.SerializeObject(dataModelDTO.ContactDataModelFilters, _serializerSettings);

            return new DataModel
            {
                Label = dataModelDTO.Label,
                LastSynced = 0,     // Will be modified after sync complete.
                ModelId = dataModelDTO.ModelId,
                ModelVersion = dataModelDTO.ModelVersion,
                ModifiedAmount = dataModelDTO.ModifiedAmount,
                NameFormula = dataModelDTO.NameFormula,
                ViewId = dataModelDTO.ViewId.GetValueOrDefault(),
                ViewVersion = dataModelDTO.ViewVersion,
                Snapshot = dataModelDTO.Snapshot.GetValueOrDefault(),
                Filters = serializedFilters,
                Amount = dataModelDTO.Amount.GetValueOrDefault()
            };
        }

        /// <summary>
        /// Builds one column row for the model. For ModelViewVersion, with ViewId 5, ViewVersion 3
        /// and ModelVersion 7 the column gets 3; with ViewId 0 it gets 7.
        /// </summary>
        public static DataModelColumn DTOToDataModelColumn(DataModel dataModel, DataModelColumnMetaDTO dataModelColumnDTO)
        {
            if (dataModel == null)
            {
                throw new ArgumentNullException(nameof(dataModel));
            }
            if (dataModelColumnDTO == null)
            {
                throw new ArgumentNullException(nameof(dataModelColumnDTO));
            }

            var entityColumn = new DataModelColumn
            {
                BaseType = dataModelColumnDTO.BaseType.Value,
                ColumnId = dataModelColumnDTO.Id.Value,
                IsUnique = dataModelColumnDTO.Unique.Value,
                ModelId = dataModel.ModelId,
                // ViewId = 0 means no view used.
                ViewId = dataModel.ViewId,
                // Use model version for model definition otherwise use view version for view definition.
                ModelViewVersion = dataModel.ViewId > 0 ? dataModel.ViewVersion : dataModel.ModelVersion,
                Name = dataModelColumnDTO.Name,
                Nullable = dataModelColumnDTO.Nullable.Value,
                PrimaryKey = dataModelColumnDTO.PrimaryKey.Value,
            };

            // Display-type settings are optional; when UseType is null, every UT field and
            // DecimalDivider keep their initial values.
            if(dataModelColumnDTO.UseType != null)
            {
                entityColumn.DecimalDivider = dataModelColumnDTO.UseType.DecimalDivider;
                entityColumn.UTDecimals = dataModelColumnDTO.UseType.Decimals.GetValueOrDefault();
                entityColumn.UTFormat = dataModelColumnDTO.UseType.Format;
                entityColumn.UTMax = dataModelColumnDTO.UseType.Max;
                entityColumn.UTMin = dataModelColumnDTO.UseType.Min;
                entityColumn.UTName = dataModelColumnDTO.UseType.Name;
                entityColumn.UTPattern = dataModelColumnDTO.UseType.Pattern;
                entityColumn.UTPrefix = dataModelColumnDTO.UseType.Prefix;
                entityColumn.UTSuffix = dataModelColumnDTO.UseType.Suffix;
                entityColumn.UTThousandDivider = dataModelColumnDTO.UseType.ThousandDivider;
                entityColumn.UTType = dataModelColumnDTO.UseType.Type;
                entityColumn.UTWidth = dataModelColumnDTO.UseType.Width.GetValueOrDefault();
            }

            return entityColumn;
        }

        /// <summary>
        /// Converts one data row. For each field, the column id gives the column name (built with
        /// the "c_" prefix argument) and the column's base type. The raw string is parsed for that
        /// type, and the parsed value is wrapped by CreateDataModelValueByValueType together with
        /// columnMappings. Fields keep their input order.
        /// </summary>
        public static DataModelRow DTOToDataModelRow(DataModelRowDTO dataModelRowDTO, Map<string, long> columnMappings, SortedDictionary<long, BaseType> modelColumnTypes)
        {
            if(dataModelRowDTO == null)
            {
                throw new ArgumentNullException(nameof(dataModelRowDTO));
            }
            if(modelColumnTypes == null)
            {
                throw new ArgumentNullException(nameof(modelColumnTypes));
            }

            var fields = dataModelRowDTO.Fields.Select(field =>
            {
                var columnName = DataModelRelatedExtensions.GetColumnNameById(field.ColumnId.Value, "c_");
                // Every field's column id must be a key in modelColumnTypes; the SortedDictionary
                // indexer throws KeyNotFoundException for an unknown column.
                var modelColumnBaseType = modelColumnTypes[field.ColumnId.Value];
                // Declared dynamic so the call below is bound at run time against the actual type
                // of the parsed value, such as bool, int, long, decimal, string, or long ticks for
                // dates.
                dynamic parsedValue = ParseFieldValueByBaseType(modelColumnBaseType, field.Value);
                IDataModelValue valueToInsert = DataModelRelatedExtensions.CreateDataModelValueByValueType(columnName, parsedValue, columnMappings);
                return valueToInsert;
            }).ToArray();

            return new DataModelRow
            {
                Id = dataModelRowDTO.Id.Value,
                Fields = fields
            };
        }

        /// <summary>
        /// Builds the local copy of a server response. Its flags mark it as already in sync:
        /// Uploaded true, UploadStatus Yes, Changed and Deleted false. Created and updated times
        /// are stored as UTC ticks.
        /// </summary>
        public static FormResponse DTOToFormResponse(Form form, DTO.Forms.ResponseDTO responseDTO)
        {
            if (form == null)
            {
                throw new ArgumentNullException(nameof(form));
            }
            if (responseDTO == null)
            {
                throw new ArgumentNullException(nameof(responseDTO));
            }

            // Status shows PENDING_APPROVAL as COMPLETED while RawStatus keeps the server value,
            // so both views remain available. Traces are stored as camel-case JSON, with settings
            // equal to _serializerSettings.
            var response = new FormResponse
            {
                Changed = false,
                CreateDate = responseDTO.Created.ToUniversalTime().Ticks,
                Deleted = false,
                FormId = form.FormId,
                Label = responseDTO.Label,
                OfflineId = responseDTO.OfflineId,
                OnlineId = responseDTO.Id,
                Status = responseDTO.Status == DTO.ResponseStatus.PENDING_APPROVAL ?
                    DTO.ResponseStatus.COMPLETED :
                    responseDTO.Status,
                RawStatus = responseDTO.Status,
                Traces = JsonConvert.SerializeObject(
                    responseDTO.Trace,
                    new JsonSerializerSettings
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver()
                    }),
                UpdateDate = responseDTO.Updated.ToUniversalTime().Ticks,
                Uploaded = true,
                UploadStatus = UploadStatus.Yes,
                AttachmentsUrl = responseDTO.AttachmentsUrl,
                Url = responseDTO.Url, 
                MasterOfflineId = responseDTO.MasterRespondentOfflineId
            };
            return response;
        }

        /// <summary>
        /// Builds the attachment row for a file that exists on the server, so State is
        /// BothServerAndClient. FileName holds the download URL and LocalFileName the signature
        /// from GenerateFormAttachmentSignature. The response's offline and online ids link the row
        /// to its response.
        /// </summary>
        public static FormAttachment DTOToFormAttachment(FileDTO attachmentDTO, FormResponse response)
        {
            if (attachmentDTO == null)
            {
                throw new ArgumentNullException(nameof(attachmentDTO));
            }
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            var signature = GenerateFormAttachmentSignature(attachmentDTO);

            var entityAttachment = new FormAttachment
            {
                AnswerId = attachmentDTO.AnswerId.GetValueOrDefault(),
                Checksum = attachmentDTO.Checksum,
                FileName = attachmentDTO.DownloadUrl,
                LocalFileName = signature,
                Name = attachmentDTO.Name,
                QuestionId = attachmentDTO.QuestionId,
                ResponseOfflineId = response.OfflineId,
                ResponseOnlineId = response.OnlineId,
                Size = attachmentDTO.Size.GetValueOrDefault(),
                State = AttachmentState.BothServerAndClient,
                Version = attachmentDTO.Version
            };

            return entityAttachment;
        }

        /// <summary>
        /// When ResponsiblePartiesPermissions is missing, every permission flag is false and
        /// AssignedViewId is 0. FormId is kept only when the form is available for voting or
        /// CreateTask is granted. For example, FormAvailableForVoting false, CreateTask true and
        /// Form.Id 12 give 12, while both false give 0. Managed comes from the meta DTO and is
        /// false when none is passed.
        /// </summary>
        public static TaskDefinition DTOToTaskDefinition(Some<TaskDefinitionDTO> dto, Option<TaskDefinitionMetaDTO> taskDefinitionMetaDTO)
        {
            var taskDefinition = new TaskDefinition
            {
                Assign = dto.Value.ResponsiblePartiesPermissions?.Assign ?? false,
                AssignedViewId = dto.Value.ResponsiblePartiesPermissions?.AssignedViewId ?? 0,
                ActiveForDays = dto.Value.ActiveForDays,
                ContactManagerModelId = dto.Value.ContactManager.ModelId,
                ContactManagerViewId = dto.Value.ContactManager.ViewId ?? 0,
                EditDueDate = dto.Value.ResponsiblePartiesPermissions?.EditDueDate ?? false,
                FormId = dto.Value.FormAvailableForVoting || (dto.Value.ResponsiblePartiesPermissions?.CreateTask??false) ? (dto.Value.Form?.Id ?? 0) : 0,
                DefaultTaskSummary = dto.Value.DefaultTaskSummary, 
                DefaultTaskDescription = dto.Value.DefaultTaskDescription,
                ModifyClosedTask = dto.Value.ResponsiblePartiesPermissions?.ModifyClosedTask ?? false,
                RequireDueDate = dto.Value.RequireDueDate,
                RequireFormSubmissionToCloseTask = dto.Value.RequireFormSubmissionToCloseTask,
                StatusQuestionId = dto.Value.StatusQuestionId.HasValue ? dto.Value.StatusQuestionId.Value : null,
                TaskDefinitionId = dto.Value.Id, 
                Title = dto.Value.Title,
                Unassign = dto.Value.ResponsiblePartiesPermissions?.Unassign ?? false,
                Managed = taskDefinitionMetaDTO.Match(metaDto => metaDto.Managed, () => false),
                CreateTask = dto.Value.ResponsiblePartiesPermissions?.CreateTask ?? false
            };
            return taskDefinition;
        }

        /// <summary>
        /// Builds one row per custom property. A property without MappedFormItem gets AnswerId
        /// null, QuestionId -1, an empty ValueFormat and ValueType STRING. Its usage flags are
        /// copied from Usage, which must be present.
        /// </summary>
        public static TaskDefinitionCustomProperty[] DTOToTaskDefinitionCustomProperties(long taskDefinitionId, Some<TaskDefinitionCustomPropertyDTO[]> dtos)
        {
            return dtos.Value.Select(e =>
            {
                long? answerId = null;
                long questionId = -1;
                var valueFormat = string.Empty;
                var valueType = ValueType.STRING;

                if (e.MappedFormItem != null)
                {
                    // When the mapped item has no AnswerId, the fallback returns answerId itself,
                    // which is still null at this point.
                    answerId = e.MappedFormItem.AnswerId.Match(valueFormat => (long?)valueFormat, () => answerId);
                    questionId = e.MappedFormItem.QuestionId;
                    valueFormat = e.MappedFormItem.ValueFormat;
                    valueType = e.MappedFormItem.ValueType;
                }

                return new TaskDefinitionCustomProperty
                {
                    AnswerId = answerId,
                    Filter = e.Usage.Filter,
                    Manager = e.Usage.Manager,
                    MyTasks = e.Usage.MyTasks,   
                    PropertyId = e.Id,
                    QuestionId = questionId, 
                    TaskDefinitionId = taskDefinitionId, 
                    TaskDetail = e.Usage.TaskDetail,
                    Title = e.Title,
                    ValueFormat = valueFormat,
                    ValueType = valueType,
                };
            }).ToArray();

        }

        /// <summary>
        /// Builds one status row per DTO under the given definition; a missing AnswerId is stored
        /// as -1.
        /// </summary>
        public static MyTaskStatus[] DTOToTaskStatuses(long taskDefinitionId, Some<TaskStatusDTO[]> dtos)
        {
            return dtos.Value.Select(e =>
                new MyTaskStatus
                {
                    AnswerId = e.AnswerId.GetValueOrDefault(-1),
                    Closed = e.Closed,
                    StatusId = e.Id, 
                    TaskDefinitionId = taskDefinitionId, 
                    Title = e.Title,
                    IsDefault = e.IsDefault
                }
            ).ToArray();
        }

        /// <summary>
        /// Reverse of DTOToTaskStatuses. AnswerId goes back as stored, so a status saved without an
        /// answer is sent with -1.
        /// </summary>
        public static TaskStatusDTO[] TaskStatusesToDTOs(IEnumerable<MyTaskStatus> statuses)
        {
            return statuses.Map(e => new TaskStatusDTO(e.StatusId, e.Title, e.AnswerId, e.Closed, e.IsDefault)).ToArray();
        }

        /// <summary>
        /// Builds one row per filter column id, all under the same task definition.
        /// </summary>
        public static TaskDefinitionFilterColumn[] DTOToTaskDefinitionFilterColumns(long taskDefinitionId, Some<long[]> dtos)
        {
            return dtos.Value.Select(e =>
                new TaskDefinitionFilterColumn
                {
                    ColumnId = e,
                    TaskDefinitionId = taskDefinitionId
                }
            ).ToArray();
        }

        /// <summary>
        /// Builds the local task from a server task. Missing timestamps become 0 ticks and a
        /// missing creator 0. IsModified is false and UploadStatus Yes because the copy matches the
        /// server. DueDate keeps only its date part, so its time of day is dropped.
        /// </summary>
        public static MyTask DTOToTask(Some<TaskDTO> dto)
        {
            var task = new MyTask
            {
                AssigneeId = dto.Value.AssigneeId.GetValueOrDefault(),
                AssignDate = dto.Value.AssignDate?.Ticks ?? 0,
                Closed = dto.Value.Closed?.Ticks ?? 0,
                Created = dto.Value.Created?.Ticks ?? 0,
                CreatedBy = dto.Value.CreatedBy,
                Creator = dto.Value.Creator?.Id ?? 0,
                Description = dto.Value.Description,
                DescriptionExpression = dto.Value.DescriptionExpression,
                DueDate = dto.Value.DueDate?.Date.Ticks ?? 0,
                ResponseOfflineId = dto.Value.Response?.OfflineId,
                StatusId = dto.Value.StatusId,
                Summary = dto.Value.Summary,
                SummaryExpression = dto.Value.SummaryExpression,
                TaskDefinitionId = dto.Value.TaskDefinitionId, 
                TaskId = dto.Value.Id,
                Updated = dto.Value.Updated?.Ticks ?? 0,
                Version = dto.Value.Version,
                ViewDate = dto.Value.ViewDate?.Ticks ?? 0,             
                IsModified = false,
                UploadStatus = UploadStatus.Yes
            };
            return task;
        }

        /// <summary>
        /// Builds an upload DTO that carries only changed fields. It always holds the task and
        /// definition ids, holds Response only when "Response" is listed, and holds each MyTask
        /// property whose exact, case-sensitive name appears in modifiedProperties. For example,
        /// ["StatusId"] sends just the ids and StatusId.
        /// </summary>
        public static TaskDTO TaskToDTOPartial(Some<MyTask> task,
                                                ClientResponseDTO response,
                                                IEnumerable<string> modifiedProperties,
                                                TimeSpan serverTimeZoneOffset)
        {

            var result = new TaskDTO
            {
                TaskDefinitionId = task.Value.TaskDefinitionId,
                Id = task.Value.TaskId
            };

            if (modifiedProperties.Contains("Response"))
            {
                result.Response = response;
            }

            // Every listed name that matches a MyTask property needs a TaskDTO property of the
            // same name, since prop comes from GetProperty by that name and is used without a
            // check.
            TaskType.GetProperties()
                .Filter(_ => modifiedProperties.Any(property => property == _.Name))
                .Iter(e =>
                {
                    var prop = TaskDtoType.GetProperty(e.Name);
                    // SetValue does internal casts from object to the destination type. 
                    prop.SetValue(result, GetTaskPropValue(prop, e.GetValue(task.Value), serverTimeZoneOffset));
                });

            return result;
        }
        
        /// <summary>
        /// Builds a full upload DTO. Tick fields go through ConvertToNullable, so 0 becomes null
        /// and other values get the current local offset; DueDate uses serverTimeZoneOffset
        /// instead. Each custom value becomes one TaskPropertyValueDTO.
        /// </summary>
        public static TaskDTO TaskToDTO(Some<MyTask> task, ClientResponseDTO response, MyTaskPropertyValue[] taskPropertyValues, TimeSpan serverTimeZoneOffset)
        {
            var result = new TaskDTO
            {
                AssigneeId = task.Value.AssigneeId,
                Closed = ConvertToNullable(task.Value.Closed),
                Created = ConvertToNullable(task.Value.Created),
                CreatedBy = task.Value.CreatedBy,
                Description = task.Value.Description,
                DueDate = task.Value.DueDate <= 0 ? null : new DateTimeOffset(task.Value.DueDate, serverTimeZoneOffset),
                Response = response,
                StatusId = task.Value.StatusId,
                Summary = task.Value.Summary,
                TaskDefinitionId = task.Value.TaskDefinitionId,
                Id = task.Value.TaskId,
                Updated = ConvertToNullable(task.Value.Updated),
                Version = task.Value.Version,
                AssignDate = ConvertToNullable(task.Value.AssignDate),
                ViewDate = ConvertToNullable(task.Value.ViewDate),
                CustomValues = taskPropertyValues.Map(e => new TaskPropertyValueDTO(e.ValueId, e.Value)).ToArray()
            };

            return result;
        }

        /// <summary>
        /// Builds the create request for a task made on the device. Summary and description come
        /// from the definition's defaults, not from the task. DueDate is null when no server offset
        /// is known or the stored ticks are not positive. Otherwise DateTime.FromBinary turns the
        /// positive ticks into a DateTime with the same ticks, its date part is taken, and the
        /// server offset is attached. MatchUnsafe is used because the branches may return null.
        /// </summary>
        public static TaskCreateDTO TaskToTaskCreateDTO(
            MyTask task,
            TaskDefinition taskDefinition,
            ClientResponseDTO response,
            Option<TimeSpan> serverTimeZoneOffset) =>
                new TaskCreateDTO(
                    task.AssigneeId,
                    ConvertToNullable(task.Created),
                    taskDefinition.DefaultTaskDescription,
                    serverTimeZoneOffset.MatchUnsafe<DateTimeOffset?>(offset => task.DueDate <= 0 ? null : new DateTimeOffset(DateTime.FromBinary(task.DueDate).Date, offset), () => null),
                    response.OfflineId,
                    response,
                    task.StatusId,
                    taskDefinition.DefaultTaskSummary);

        /// <summary>
        /// Non-positive ticks give null, so 0 gives null. Positive ticks are read as clock time
        /// with the current local UTC offset, not the offset in force at that moment.
        /// </summary>
        public static DateTimeOffset? ConvertToNullable(this long ticks) =>
            ticks <= 0 ? null : new DateTimeOffset(ticks, DateTimeOffset.Now.Offset);

        /// <summary>
        /// Missing CustomValues give an empty array. TaskId is the local task entity id passed in,
        /// not the server task id.
        /// </summary>
        public static MyTaskPropertyValue[] DTOsToTaskPropertyValues(Some<TaskDTO> dto, long taskEntityId)
        {
            var customValues = dto.Value.CustomValues ?? Array.Empty<TaskPropertyValueDTO>();
            return customValues.Map(e => new MyTaskPropertyValue
            {
                TaskId = taskEntityId, 
                ValueId = e.Id, 
                Value = e.Value
            }).ToArray();
        }

        /// <summary>
        /// Shorthand for the overload below; AnswerId is read with .Value and must be present.
        /// </summary>
        public static string GenerateFormAttachmentSignature(FileDTO attachmentDTO) => GenerateFormAttachmentSignature(
            attachmentDTO.Name,
            attachmentDTO.QuestionId,
            attachmentDTO.AnswerId.Value,
            attachmentDTO.Version);


        /// <summary>
        /// Joins the four parts with underscores and hashes the result. For example, name
        /// "photo.jpg", question 7, answer 3 and version "2" hash "photo.jpg_7_3_2". A change in
        /// any part, such as a new version, changes the hashed text.
        /// </summary>
        public static string GenerateFormAttachmentSignature(string name, long questionId, long answerId, string version)
            => $"{name}_{questionId}_{answerId}_{version}".SHA1Hash;

        /// <summary>
        /// Parsing with the invariant culture makes '.' the decimal separator whatever the device
        /// culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo _invariantCulture =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Tries decimal first, which allows only a leading sign and a decimal point, so exact
        /// values such as "-12.50" keep full precision. Text with an exponent such as "1.5E3" fails
        /// that parse and is read as a double instead, giving 1500.
        /// </summary>
        public static bool TryParseDecimal(string value, out decimal decimalValue)
        {
            if (decimal.TryParse(value,
                System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign,
                _invariantCulture,
                out decimalValue))
            {
                return true;
            }

            // The double path keeps only about 15 to 17 significant digits. A double beyond the
            // decimal range makes the cast below throw OverflowException rather than return false.
            if (double.TryParse(value,
                System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent | System.Globalization.NumberStyles.AllowLeadingSign,
                _invariantCulture,
                out var doubleValue))
            {
                decimalValue = (decimal)doubleValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns the raw string of a data field into the type its column expects, and null stays
        /// null for every type. Undefined or unknown types, and text that no branch can parse,
        /// throw ArgumentException.
        /// </summary>
        public static object ParseFieldValueByBaseType(BaseType expectedValueType, string value)
        {
            if (value == null)
                return null;

            switch (expectedValueType)
            {
                case BaseType.Boolean:
                    // Lower-casing is harmless for bool.TryParse, which ignores case. Numeric text
                    // is accepted too, with 1 or more meaning true, so "2" gives true and "0" or
                    // "-1" give false.
                    var boolValue = value.ToString().ToLower();
                    if (bool.TryParse(boolValue, out var boolResult))
                        return boolResult;
                    if (int.TryParse(boolValue, out var intResult))
                        return intResult >= 1;
                    throw new ArgumentException("Expected boolean value but got " + value);

                case BaseType.Date:
                    // Only the calendar date of the parsed value is kept, as ticks. For a
                    // DateTimeOffset this is the date of its own clock time, so the offset does
                    // not shift the day.
                    if (DateTimeOffset.TryParse(value, _invariantCulture, System.Globalization.DateTimeStyles.None, out var dateTimeOffset))
                        return dateTimeOffset.Date.Ticks;
                    if (DateTime.TryParse(value, _invariantCulture, System.Globalization.DateTimeStyles.None, out var dateTime))
                        return dateTime.Date.Ticks;
                    throw new ArgumentException("Expected ISO-8601 date-time value but got " + value);

                case BaseType.Decimal:
                    if(TryParseDecimal(value, out var decimalValue))
                    {
                        return decimalValue;
                    }

                    if (System.Numerics.BigInteger.TryParse(value, out _))
                    {
                        Log.Warning($"Decimal overflow detected: {value}");
                        return decimal.MaxValue;
                    }

                    throw new ArgumentException("Expected decimal value but got " + value);

                case BaseType.Int:
                    // Int and Long parse without a culture argument, so they follow the current
                    // culture and accept surrounding white space but no decimal point: "12.0"
                    // throws.
                    if (!int.TryParse(value, out var iValue))
                        throw new ArgumentException("Expected int value but got " + value);
                    return iValue;

                case BaseType.Long:
                    if (!long.TryParse(value, out var lValue))
                        throw new ArgumentException("Expected long value but got " + value);
                    return lValue;

                case BaseType.String:
                    return value;

                case BaseType.Undefined:
                default:
                    throw new ArgumentException("BaseType.Undefined is not supported");
            }
        }

        /// <summary>
        /// Returns null for a null response. Otherwise the device UUID fills both DeviceInfoDTO
        /// arguments, and created and updated are passed as given.
        /// </summary>
        public static ClientResponseDTO? ResponseToUploadDTO(string deviceUUID, FormResponse response, DTO.Forms.ResultDTO[] results, AttachmentDTO[] attachments, string created, string updated)
            => response == null ? null : new ClientResponseDTO(attachments, new DeviceInfoDTO(deviceUUID, deviceUUID), response.OfflineId, results, response.Status, created, updated, response.MasterOfflineId);
        
        /// <summary>
        /// A null value becomes 0.
        /// </summary>
        public static long FromNullable(this long? value)
            => value.GetValueOrDefault();

        /// <summary>
        /// A null value becomes default(DateTimeOffset), the minimum date with zero offset.
        /// </summary>
        public static DateTimeOffset FromNullable(this DateTimeOffset? value)
            => value.GetValueOrDefault();

        /// <summary>
        /// Follows the same rule as ConvertToNullable: non-positive ticks give null, and others get
        /// the current local offset.
        /// </summary>
        public static DateTimeOffset? ToNullable(this long value)
            => value <= 0 ? null : new DateTimeOffset(value, DateTimeOffset.Now.Offset);

        /// <summary>
        /// Converts a MyTask value for the TaskDTO property it goes to. long? targets unbox the
        /// value as long, DateTimeOffset? targets treat it as ticks, and other values pass through.
        /// The DueDate arm must stay before the general DateTimeOffset? arm, since the first
        /// matching arm wins and DueDate would otherwise get the local offset.
        /// </summary>
        static object GetTaskPropValue(System.Reflection.PropertyInfo propertyInfo, object value, TimeSpan serverTimeZoneOffset)
        {
            var type = propertyInfo.PropertyType;
            return type switch
            {
                Type _ when type == typeof(long?) => (long)value,
                Type _ when type == typeof(DateTimeOffset?) && propertyInfo.Name == nameof(TaskDTO.DueDate)
                    => new DateTimeOffset((long)value, serverTimeZoneOffset),
                Type _ when type == typeof(DateTimeOffset?) => new DateTimeOffset((long)value, DateTimeOffset.Now.Offset),
                _ => value
            };
        }

        /// <summary>
        /// Clears the five permission flags and leaves AssignedViewId as it is. The actions from
        /// GetTDPermissionUpdateAction only set flags to true, so applying them after this reset
        /// gives exactly the granted set. Without the reset, flags granted earlier would stay on.
        /// </summary>
        public static void ResetTaskDefinitionPermissionsToDefault(TaskDefinition taskDefinition)
        {
            taskDefinition.Assign = false;
            taskDefinition.CreateTask = false;
            taskDefinition.EditDueDate = false;
            taskDefinition.ModifyClosedTask = false;
            taskDefinition.Unassign = false;
        }

        /// <summary>
        /// Maps one permission DTO to an action that grants it on a TaskDefinition; unknown names
        /// map to an action that does nothing. AssignTo also takes AssignedViewId from the first
        /// item when there is one. dto is captured, so its Items are read when the action runs.
        /// </summary>
        public static Action<TaskDefinition> GetTDPermissionUpdateAction(TaskPermitDTOV3 dto) => dto.Name switch
        {
            TaskDefinitionPermissions.AssignTo =>td => {
                td.Assign = true;
                dto.Items
                .HeadOrNone()
                .IfSome(permission => td.AssignedViewId = permission.AssignViewId);
            },
            TaskDefinitionPermissions.CreateTask => td => td.CreateTask = true, 
            TaskDefinitionPermissions.EditDueDate => td => td.EditDueDate = true,
            TaskDefinitionPermissions.ModifyClosedTask => td => td.ModifyClosedTask = true,
            TaskDefinitionPermissions.Unassign => td => td.Unassign = true,
            _ => td => { }
        };
    }
}
