/*
 * Turns a deep-link string into a ParsedDeepLink or an error message, using LanguageExt Either
 * with the message on the Left. Parse checks the scheme before "://", splits the rest into path
 * segments, then reads, in fixed order, a server pair, a portal pair, an optional sync or nosync
 * flag and a branch word, each step handing the unread segments to the next. The branch picks a
 * tasks or forms sub-parser, which reads ids, a view mode or response action, and an optional
 * final query element that begins with the "?LQID=1" marker. Segment words are matched to
 * DeepLinkParameters names after title-casing, and the first step that fails supplies the returned
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanguageExt;
using TelvoLia.SDK.DTO;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.DeepLinks
{
	public static class DeepLinkParser
	{
		/// <summary>
		/// CheckLaunchSchemePrefix splits on this text and needs exactly two non-empty parts: the
		/// scheme and the rest of the link.
		/// </summary>
		private const string CustomLaunchSchemeSeparator = "://";
        
        /// <summary>
        /// The part before "://" must equal one of these with an ordinal, case-sensitive
        /// comparison, otherwise the result is InvalidCustomLaunchScheme.
        /// </summary>
        public static readonly string[] CustomLanuchSchemePrefixes = {
            "launch.primary.example",
            "launch.secondary.example"
        };
		
		/// <summary>
		/// Message texts returned as Left values; Parse passes them through unchanged, except
		/// UnexpectedParameterLinkType, which gets the branch name appended.
		/// </summary>
		public static string ServerUrlNotFound => "Server url is absent in deep link";
		public static string InvalidServerUrl => "Server url is invalid";
		public static string PortalIDNotFound => "Portal ID is absent in deep link";
		public static string InvalidPortalId => "Portal id is not a valid long value";
		public static string InvalidFormId => "Form id is not a valid long value";
		public static string InvalidResponseId => "Response id is not a valid long value";
		public static string ResponseIdNotFound => "Response id is not a valid long value";
		public static string InvalidTaskId => "Task id is not a valid long value";
		public static string TaskIdNotFound => "Task id is not a valid long value";
		public static string InvalidTaskDefinitionId => "Task definition id is not a valid long value";
		public static string InvalidResponseAction => "Invalid response action specified";
		public static string InvalidLinkBranch => "Invalid link branch";

		public static string InvalidCustomResponseParameters => "Invalid custom response parameters specified";
		public static string InvalidCustomLaunchScheme => "Specified custom launch scheme is not acceptable";

		public static string UnexpectedParameterLinkType => "Unexpected parameter link type";
        public static string InvalidDeepLinkFormat => "Invalid deep link format"; 
		public static string InvalidTaskViewMode => "Invalid task view mode";

		public static Either<string, ParsedDeepLink> Parse(string deepLink)
		{
			return CheckLaunchSchemePrefix(deepLink)
				.Match(
					Right: result => ExtractServerUrl(result)
						.Match(
							Right: serverParsed => ExtractPortalId(serverParsed.Remaining)
								.Match(
									Right: portalIdParsed => ExtractSyncNoSync(portalIdParsed.Remaining)
										.Match(
											Right: syncNoSyncParsed => ExtractLinkBranch(syncNoSyncParsed.Remaining)
												.Match(
													Right: branch => ProcessBranch(branch.Branch, 
																						branch.Remaining, 
																						serverParsed.Value, 
																						portalIdParsed.Value, 
																						syncNoSyncParsed.Value),
													Left: error => ParseError(error)
												),
											Left: error => ParseError(error)
										),
									Left: error => ParseError(error)
								),
							Left: error => ParseError(error)
						),
					Left: error => ParseError(error)
				);
		}

		/// <summary>
		/// An empty branch (Any) gives the Default state. Form and Forms are parsed the same way.
		/// </summary>
		public static Either<string, ParsedDeepLink> ProcessBranch(DeepLinkParameters parameter, string[] source, string serverUrl, long portalId, bool sync)
		{
			switch (parameter) {
				case DeepLinkParameters.Any:
					return ParsedResult(new ParsedDeepLink(serverUrl, portalId, sync, AppState.Default));
				case DeepLinkParameters.Tasks:
					return ParseTasksLink(source, serverUrl, portalId, sync);
				case DeepLinkParameters.Form:
					return ParseFormsLink(source, serverUrl, portalId, sync);
				case DeepLinkParameters.Forms:
					return ParseFormsLink(source, serverUrl, portalId, sync);
				// Branch words that ExtractLinkBranch accepts but this switch does not handle,
				// such as Server or Portal, end here as an error with the word appended.
				default:
					return ParseError($"{UnexpectedParameterLinkType} {parameter}");
			};
		}

		/// <summary>
		/// Wrap a message or result in the Either type that every public parse method returns.
		/// </summary>
		private static Either<string, ParsedDeepLink> ParseError (string error) => Left<string, ParsedDeepLink>(error);

		private static Either<string, ParsedDeepLink> ParsedResult(ParsedDeepLink result) => Right<string, ParsedDeepLink>(result);

		/// <summary>
		/// Segments after "tasks" are a task definition id, a view mode, a task id and an optional
		/// form segment with query; ExtractTaskDefinitionId does the work and the Match only
		/// re-wraps its result.
		/// </summary>
		public static Either<string, ParsedDeepLink> ParseTasksLink(string[] parameters, string serverUrl, long portalId, bool sync)
		{
			return ExtractTaskDefinitionId(parameters, serverUrl, portalId, sync)
				.Match(
					Right: parsedLink => parsedLink,
					Left: error => ParseError(error)							
				);
		}
		
		/// <summary>
		/// Segments after "form" or "forms" are a form id, an optional response action, a response
		/// id for view or edit, and an optional query element.
		/// </summary>
		public static Either<string, ParsedDeepLink> ParseFormsLink(string[] parameters, string serverUrl, long portalId, bool sync)
		{
			return ExtractFormId(parameters, serverUrl, portalId, sync)
				.Match(
					Right: parsedLink => parsedLink,
					Left: error => ParseError(error)
				);
		}

		public static Either<string, string[]> CheckLaunchSchemePrefix(string deepLink)
		{
			// situation where no custom scheme prefix is present at all
			// can be encountered when processing push (by design),
			// but shouldn't when doing QR codes
			var splitted = deepLink.Split(new []{CustomLaunchSchemeSeparator},
				StringSplitOptions.RemoveEmptyEntries);

			if (splitted.Length != 2) {
				return Left<string, string[]>(InvalidDeepLinkFormat); 
			}

			// Find returns an Option, so an unknown prefix becomes InvalidCustomLaunchScheme
			// without throwing; on a match, the rest after the scheme is split into segments.
			return CustomLanuchSchemePrefixes.Find(x => x == splitted.Head())
				.Match(
					Some: _ => Right<string, string[]>(RemoveEmptyEntries(GetSplittedDeepLink(splitted.Last()))), 
					None: () => Left<string, string[]>(InvalidCustomLaunchScheme)
				);
		}

		/// <summary>
		/// Drops the empty segments that doubled slashes leave but keeps the last element even when
		/// it is empty, so a trailing slash still leaves one "" segment that the value readers
		/// treat as absent. Example: [server, "", h.com, ""] becomes [server, h.com, ""]. The input
		/// needs at least one element, which string.Split always gives.
		/// </summary>
		private static string[] RemoveEmptyEntries(string[] splitted)
		{
			var listForDoing = new List<string>();
			listForDoing.AddRange(splitted[..^1].Where(x => x != string.Empty));
			listForDoing.Add(splitted[splitted.Length-1]);

			return listForDoing.ToArray();
		}

		private static string[] GetSplittedDeepLink(string link)
		{
			// split custom scheme which has an url-like struct:
			// https://www.google.com/path1?param1=val1
			// has to be processed differently from default dl:
			// https:example/task?params...
			// for this reason, '?query' part is distinguished and passed through as is :)
			// supposedly, it provides support for case when server url or login field has a '/'
			var firstIndexOfQuestionMark = link.IndexOf("?LQID=1");

			string[] result;
			// The marker must sit after at least one character; when it is at index 0 or absent,
			// the whole link is split on '/'. Example: "server/h.com/portal/1/form/5?LQID=1&a=b/c"
			// gives [server, h.com, portal, 1, form, 5, "?LQID=1&a=b/c"], keeping the slash inside
			// the query.
			if (firstIndexOfQuestionMark > 0) {
				var extracted = link.Substring(0, firstIndexOfQuestionMark);
				var customParams = link.Substring(firstIndexOfQuestionMark);
				
				var splittedParams = extracted.Split('/');

				// One extra slot holds the whole query text as the final element.
				var joined = new string[splittedParams.Length + 1];
				var pos = 0;
				foreach (var item in splittedParams) {
					joined[pos] = item;
					++pos;
				}
				joined[pos] = customParams;

				result = joined;
			} else {
				result = link.Split('/');
			}

			return result;
		}

		public static Either<string, (string Value, string[] Remaining)> ExtractServerUrl(string[] parameters)
		{
			return ExtractNextParameterWithValue(parameters, DeepLinkParameters.Server)
				.Match(
					Some: parameter => !ValidateURL(parameter.Value) 
						? Left<string, (string Value, string[] Remaining)>(InvalidServerUrl)
						: Right<string, (string Value, string[] Remaining)>(("https://" + parameter.Value, parameter.Remaining)),
					None: () => Left<string, (string Value, string[] Remaining)>(ServerUrlNotFound)							
				);
		}

		private static bool ValidateURL(string serverUrl)
		{
			// Only checks that the scheme plus the segment form an absolute URI; the segment
			// cannot contain '/', but a value with a port such as "h.com:8443" passes.
			return Uri.TryCreate("https://" + serverUrl, UriKind.Absolute, out _);
		}

		/// <summary>
		/// The portal pair is required and must parse as a long.
		/// </summary>
		public static Either<string, (long Value, string[] Remaining)> ExtractPortalId(string[] parameters) 
		{
			return ExtractLongParameter(parameters, DeepLinkParameters.Portal, PortalIDNotFound, InvalidPortalId); 
		}

		/// <summary>
		/// Reads a named pair such as "portal", "42". A missing or different name gives the
		/// not-found message; a value that long.TryParse rejects, such as "4x", gives the invalid
		/// message.
		/// </summary>
		public static Either<string, (long Value, string[] Remaining)> ExtractLongParameter(string[] parameters, DeepLinkParameters parameter, string parameterNotFoundMessage, string invalidParameterValueMessage)
		{
			return ExtractNextParameterWithValue(parameters, parameter)
				.Match(
					Some: parsedParameter => ParseLong(parsedParameter.Value)
						.Match(
							Some: longValue => Right<string, (long Value, string[] Remaining)>((longValue, parsedParameter.Remaining)),
							None: () => Left<string, (long Value, string[] Remaining)>(invalidParameterValueMessage)
						),
					None: () => Left<string, (long Value, string[] Remaining)>(parameterNotFoundMessage)
				); 
		}

		/// <summary>
		/// Like ExtractLongParameter, but for a bare value with no name segment before it; an empty
		/// trailing segment counts as not found.
		/// </summary>
		public static Either<string, (long Value, string[] Remaining)> ExtractLongValue(string[] parameters, string parameterNotFoundMessage, string invalidParameterValueMessage)
		{
			return ExtractNextValue(parameters)
				.Match(
					Some: parsedParameter => ParseLong(parsedParameter.Value)
						.Match(
							Some: longValue => Right<string, (long Value, string[] Remaining)>((longValue, parsedParameter.Remaining)),
							None: () => Left<string, (long Value, string[] Remaining)>(invalidParameterValueMessage)
						),
					None: () => Left<string, (long Value, string[] Remaining)>(parameterNotFoundMessage)
				); 
		}

		/// <summary>
		/// The flag is optional: "sync" gives true, "nosync" false, and neither gives false without
		/// consuming a segment, so that segment is then read as the branch.
		/// </summary>
		public static Either<string, (bool Value, string[] Remaining)> ExtractSyncNoSync(string[] parameters)
		{
			return ExtractNextParameterWithoutValue(parameters, DeepLinkParameters.Sync)
				.Match(
					Some: rest => Right<string, (bool Value, string[] Remaining)>((true, rest)),
					None: () => ExtractNextParameterWithoutValue(parameters, DeepLinkParameters.Nosync)
						.Match(
							Some: rest => Right<string, (bool Value, string[] Remaining)>((false, rest)),
							None: () => Right<string, (bool Value, string[] Remaining)>((false, parameters))
						)
				);
		}

		/// <summary>
		/// The segment after "tasks" decides the state: none gives MyTasks, a non-numeric one gives
		/// InvalidTaskDefinitionId, and a number leads on to a view mode and then a task id.
		/// Example: [7] gives TaskDefinition for 7 in View mode, because the missing mode defaults
		/// and no task id follows.
		/// </summary>
		public static Either<string, ParsedDeepLink> ExtractTaskDefinitionId(string[] parameters, string serverUrl, long portalId, bool sync)
		{
			return ExtractNextValue(parameters)
				.Match(
					Some: taskDefinitionId => ParseLong(taskDefinitionId.Value)
						.Match(
							Some: id => ExtractTasksViewMode(taskDefinitionId.Remaining)
								.Match(
									Right: viewMode => ExtractTaskId(viewMode.Remaining, serverUrl, portalId, sync, id, viewMode.Value)
										.Match(
											Right: result => result,
											Left: error => ParseError(error)
										),
									Left: error => ParseError(error)
								),							
							None: () => ParseError(InvalidTaskDefinitionId)
						),
					None: () => ParsedResult(new ParsedDeepLink(serverUrl, portalId, sync, AppState.MyTasks))
				);
		}

		/// <summary>
		/// ExtractNextValue only tests that a non-empty segment exists, and ExtractLongValue then
		/// parses the task id from that same head. With no segment the state is TaskDefinition.
		/// After the id, a "form" segment leads to the response states; any other segment, or none,
		/// gives AppState.Task, and whatever follows is ignored.
		/// </summary>
		public static Either<string, ParsedDeepLink> ExtractTaskId(string[] parameters, 
				string serverUrl, 
				long portalId, 
				bool sync, 
				long taskDefinitionId, 
				TaskViewMode viewMode)
		{
			return ExtractNextValue(parameters)
				.Match(
					Some: rest => ExtractLongValue(parameters, TaskIdNotFound, InvalidTaskId)
						.Match(
							Right: taskId => ExtractNextParameterWithoutValue(taskId.Remaining, DeepLinkParameters.Form, true)
								.Match(
									Some: rest => TryExtractTaskCustomParameters(rest, serverUrl, portalId, sync, taskDefinitionId, viewMode, taskId.Value)
										.Match(
											Right: result => result,
											Left: error => ParseError(error)
										),
									None: () => ParsedResult(new ParsedDeepLink(serverUrl, portalId, sync, 
										AppState.Task, 
										taskDefinitionId, viewMode, taskId.Value, None))
								),
							Left: error => ParseError(error)
						),
					None: () => ParsedResult(new ParsedDeepLink(serverUrl, portalId, sync, AppState.TaskDefinition, taskDefinitionId, viewMode))
				);
		}

		public static Either<string, ParsedDeepLink> ExtractFormId(string[] parameters, string serverUrl, long portalId, bool sync)
		{
			return ExtractNextValue(parameters)
				.Match(
					Some: formId => {
						var item = formId.Value;
						var rest = formId.Remaining;
						// A value with the marker glued on is split: the text before it is the id
						// and the marker with everything after it becomes the only remaining
						// element, so "5?LQID=1&x" gives id 5 and ["?LQID=1&x"].
						if (formId.Value.Contains("?LQID=1")) {
							item = formId.Value.Split(new[] { "?LQID=1" }, StringSplitOptions.None).FirstOrDefault();
							rest = new[] { formId.Value.Substring(item.Length) };
						}
						// No action word (Any maps to ResponseActions.None) gives the Form state,
						// New may take a query element, and View or Edit need a response id next.
						return ParseLong(item)
							.Match(
								Some: id => ExtractResponseAction(rest)
									.Match(
										Right: actionParameter => ToResponseAction(actionParameter.Branch) switch {
											ResponseActions.None => 
												ParsedResult(new ParsedDeepLink(serverUrl, portalId, sync, AppState.Form, id, ToResponseAction(actionParameter.Branch), Option<long>.None)),
											ResponseActions.New =>
												TryExtractCustomParameters(actionParameter.Remaining, serverUrl, portalId, sync, id, ToResponseAction(actionParameter.Branch), None),
											_ => ExtractResponseId(actionParameter.Remaining, serverUrl, portalId, sync, id, ToResponseAction(actionParameter.Branch))
										},
										Left: error => ParseError(error)
									),
								None: () => ParseError(InvalidFormId)
							);
					},
					None: () => ParsedResult(new ParsedDeepLink(serverUrl, portalId, sync, AppState.Forms))
				);
		}

		/// <summary>
		/// parameters.Tail() skips the same single segment that the response id was read from,
		/// which is what responseId.Remaining holds.
		/// </summary>
		private static Either<string, ParsedDeepLink> ExtractResponseId(string[] parameters, string serverUrl, long portalId, bool sync, long formId, ResponseActions action)
		{
			return ExtractLongValue(parameters, ResponseIdNotFound, InvalidResponseId)
				.Match(
					Right: responseId => TryExtractCustomParameters(parameters.Tail().ToArray(), serverUrl, portalId, sync, formId, action, responseId.Value),
					Left: error => ParseError(error)
				);
		}

		/// <summary>
		/// An optional final element must start with the marker and is kept whole as the custom
		/// parameters; any other segment there gives InvalidCustomResponseParameters.
		/// ResponseActionToAppState throws for actions other than View, Edit and New, so callers
		/// pass only those.
		/// </summary>
		public static Either<string, ParsedDeepLink> TryExtractCustomParameters(string[] parameters, 
			string serverUrl, 
			long portalId, 
			bool sync, 
			long formId, 
			ResponseActions action, 
			Option<long> responseId)
		{
			return ExtractNextValue(parameters)
				.Match(
					Some: customParams => !customParams.Value.StartsWith("?LQID=1") 
												? ParseError(InvalidCustomResponseParameters) 
												: ParsedResult(new ParsedDeepLink(serverUrl, portalId, sync, ResponseActionToAppState(action), Some(formId), action, customParams.Value, responseId)),
					None: () => ParsedResult(new ParsedDeepLink(serverUrl, portalId, sync, ResponseActionToAppState(action), Some(formId), action, responseId))
				);
		}

		public static AppState ResponseActionToAppState(ResponseActions action)
		{
			// ResponseActions.None and any other value throw ArgumentException instead of
			// returning an error.
			return action switch {
				ResponseActions.View => AppState.ViewResponse,
				ResponseActions.Edit => AppState.EditResponse,
				ResponseActions.New => AppState.NewResponse,
				_ => throw new ArgumentException("Response actions for existing response should be only View or Edit", nameof(action))
			};
		}

		/// <summary>
		/// Uses the same query rule as TryExtractCustomParameters; the state is ViewTaskResponse in
		/// View mode and EditTaskResponse in every other mode, including Management.
		/// </summary>
		public static Either<string, ParsedDeepLink> TryExtractTaskCustomParameters(string[] parameters, 
			string serverUrl, 
			long portalId, 
			bool sync, 
			long taskDefinitionId, 
			TaskViewMode viewMode, 
			long taskId)
		{
			return ExtractNextValue(parameters)
				.Match(
					Some: customParams => !customParams.Value.StartsWith("?LQID=1") 
												? ParseError(InvalidCustomResponseParameters) 
												: ParsedResult(new ParsedDeepLink(serverUrl, portalId, sync, 
													viewMode == TaskViewMode.View ? AppState.ViewTaskResponse : AppState.EditTaskResponse, 
													taskDefinitionId, viewMode, taskId, Some(customParams.Value))),
					None: () => ParsedResult(new ParsedDeepLink(serverUrl, portalId, sync, viewMode == TaskViewMode.View ? AppState.ViewTaskResponse : AppState.EditTaskResponse, 
													taskDefinitionId, viewMode, taskId, None))
				);
		}

		private static Option<long> ParseLong(string value)
		{
			// long.TryParse accepts surrounding whitespace and a leading sign, so " -3" parses;
			// empty text and values outside the long range give None.
			return long.TryParse(value, out var longValue)
				? Some(longValue)
				: None;
		}

		/// <summary>
		/// Any parameter other than the two view words maps to View.
		/// </summary>
		public static TaskViewMode ToTaskViewMode(this DeepLinkParameters parameter)
		{
			return parameter switch {
				DeepLinkParameters.Task_View => TaskViewMode.View,
				DeepLinkParameters.Admin_View => TaskViewMode.Management,
				_ => TaskViewMode.View
			};
		}

		/// <summary>
		/// Anything other than New, View or Edit, including Any, maps to None, which ExtractFormId
		/// treats as no action.
		/// </summary>
		public static ResponseActions ToResponseAction(this DeepLinkParameters parameter)
		{
			return parameter switch {
				DeepLinkParameters.New => ResponseActions.New,
				DeepLinkParameters.View => ResponseActions.View,
				DeepLinkParameters.Edit => ResponseActions.Edit,
				_ => ResponseActions.None
			};
		}

		private static Option<DeepLinkParameters> ToDeepLinkParameter(this string source, bool checkExpected, DeepLinkParameters[] expectedParameters)
		{
			// Title-casing with the current culture turns "tasks" into "Tasks", so lower-case
			// links match enum names under the case-sensitive Enum.TryParse; ToTitleCase leaves a
			// word written in all capitals unchanged, so it does not match. When checkExpected is
			// set, a parsed value outside expectedParameters is rejected as well.
			var ci = System.Globalization.CultureInfo.CurrentCulture;
			var toTitleCase = ci.TextInfo.ToTitleCase(source.Trim());
			if (!Enum.TryParse(toTitleCase, out DeepLinkParameters result) 
				|| checkExpected && !expectedParameters.Any(x => x == result))
			{
				return None;
			}

			return result;
		}

		/// <summary>
		/// With no list any enum name is accepted; one or several expected values narrow the match.
		/// </summary>
		private static Option<DeepLinkParameters> ToDeepLinkParameter(this string source) => ToDeepLinkParameter(source, false, new DeepLinkParameters[] { });

		private static Option<DeepLinkParameters> ToDeepLinkParameter(this string source, DeepLinkParameters expectedParameter) => ToDeepLinkParameter(source, true, new DeepLinkParameters[] { expectedParameter });

		private static Option<DeepLinkParameters> ToDeepLinkParameter(this string source, DeepLinkParameters[] expectedParameters) => ToDeepLinkParameter(source, true, expectedParameters);

		/// <summary>
		/// Consumes one name segment that has no value. With skipQuery, a name like "form?a=1" is
		/// matched on "form", and the remaining segments are replaced by the single element "?a=1",
		/// built from the text after the last '?'; any segments that followed are dropped.
		/// </summary>
		private static Option<string[]> ExtractNextParameterWithoutValue(string[] source, DeepLinkParameters expectedParameter, bool skipQuery = false)
		{
			return source.HeadOrNone().Match(
				Some: name => {
					if(skipQuery) {
                        var rest = source.Tail().ToArray();
                        var np = name;
                        //trim query parameters => will be processed separately
                        if(name.Contains('?')) {
                            // split
                            var splittedName = name.Split('?');
                            // bring name to the top
                            np = splittedName.Head();
                            // add query params into rest
                            rest = new string[] { "?" + splittedName.Last() };
                        }
                        return ToDeepLinkParameter(np, expectedParameter)
							.Match(
								Some: parameter => Some(rest),
								None: () => (Option<string[]>)None
							);
					} else {
                        return ToDeepLinkParameter(name, expectedParameter)
							.Match(
								Some: parameter => Some(source.Tail().ToArray()),
								None: () => (Option<string[]>)None
							);
					}
				},
				None: () => None);
		}

		/// <summary>
		/// Only Admin_View (giving Management) and Task_View (giving View) are accepted, and any
		/// other non-empty word is InvalidTaskViewMode. When no mode is given, the tail is still
		/// taken, which consumes the empty trailing segment.
		/// </summary>
		private static Either<string, (TaskViewMode Value, string[] Remaining)> ExtractTasksViewMode(string[] source)
		{
			// An empty source, or only the empty segment a trailing slash leaves, means the default
			// View mode.
			return source.HeadOrNone().Filter(name => name != string.Empty).Match(
				Some: name => ToDeepLinkParameter(name, new DeepLinkParameters[] { DeepLinkParameters.Admin_View, DeepLinkParameters.Task_View})
					.Match(
						Some: parameter => Right<string, (TaskViewMode Value, string[] Remaining)>((parameter.ToTaskViewMode(), source.Tail().ToArray())),
						None: () => Left<string, (TaskViewMode Value, string[] Remaining)>(InvalidTaskViewMode)
					),
				None: () => Right<string, (TaskViewMode Value, string[] Remaining)>((TaskViewMode.View, source.Tail().ToArray())) );
		}

		/// <summary>
		/// Any enum name is accepted here and ProcessBranch decides which branches are supported. A
		/// named branch consumes its segment, but for Any the source passes on unchanged.
		/// </summary>
		private static Either<string, (DeepLinkParameters Branch, string[] Remaining)> ExtractLinkBranch(string[] source)
		{
			// An empty source, or only the empty segment a trailing slash leaves, is not an error.
			// It yields Any, which leads to the Default state.
			return source.HeadOrNone().Filter(name => name != string.Empty).Match(
				Some: name => ToDeepLinkParameter(name)
					.Match(
						Some: parameter => Right<string, (DeepLinkParameters Branch, string[] Remaining)>((parameter, source.Tail().ToArray())),
						None: () => Left<string, (DeepLinkParameters Branch, string[] Remaining)>(InvalidLinkBranch)
					),
				None: () => Right<string, (DeepLinkParameters Branch, string[] Remaining)>((DeepLinkParameters.Any, source)));
		}

		/// <summary>
		/// No segment gives Any, meaning no action, while an empty segment gives New, so "forms/5/"
		/// with its trailing "" opens a new response but "forms/5" gives the Form state. A segment
		/// with '?' is split so that "edit?a=1" gives Edit with ["?a=1"], and "?LQID=1" alone gives
		/// New with ["?LQID=1"].
		/// </summary>
		private static Either<string, (DeepLinkParameters Branch, string[] Remaining)> ExtractResponseAction(string[] source)
		{
			return source.HeadOrNone().Match(
				Some: name => {
					var item = name;
					var rest = source.Tail().ToArray();
					if (item == string.Empty) return Right<string, (DeepLinkParameters Branch, string[] Remaining)>((DeepLinkParameters.New, rest) );
					if(name.Contains('?')) {
						var splittedName = name.Split('?');
						item = splittedName.Head();
						rest = new string[] { "?" + splittedName.Last() };
						if(item == string.Empty) return Right<string, (DeepLinkParameters Branch, string[] Remaining)>((DeepLinkParameters.New, rest) ); // can be /form/12345/?LQID=1 or even /form/?LQID
					} 
					return ToDeepLinkParameter(item, new DeepLinkParameters[] { DeepLinkParameters.New, DeepLinkParameters.View, DeepLinkParameters.Edit })
					.Match(
						Some: parameter => Right<string, (DeepLinkParameters Branch, string[] Remaining)>((parameter, rest)),
						None: () => Left<string, (DeepLinkParameters Branch, string[] Remaining)>(InvalidResponseAction)
					);
				},
				None: () => Right<string, (DeepLinkParameters Branch, string[] Remaining)>((DeepLinkParameters.Any, source)));
		}

		/// <summary>
		/// Needs the expected name followed by any next element, which may be empty; both are
		/// consumed. An empty value then fails later checks, for example [server, ""] gives
		/// InvalidServerUrl.
		/// </summary>
		private static Option<(string Value, string[] Remaining)> ExtractNextParameterWithValue(string[] source, DeepLinkParameters expectedParameter)
		{
			return source.HeadOrNone().Match(
				Some: name => ToDeepLinkParameter(name, expectedParameter)
					.Match(
						Some: parameter => source.Tail().HeadOrNone().Match(
							Some: val => Some((val, source.Tail().Tail().ToArray())),
							None: () => None
						),
						None: () => None
					),
				None: () => None);
		}

		private static Option<(string Value, string[] Remaining)> ExtractNextValue(string[] source)
		{
			// The empty segment a trailing slash leaves is no value.
			return source.HeadOrNone().Filter(value => value != string.Empty).Match(
				Some: value => Some((value, source.Tail().ToArray())),
				None: () => None);
		}
	}
}
