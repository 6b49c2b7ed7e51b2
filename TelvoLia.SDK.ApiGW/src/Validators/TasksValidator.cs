/*
 * Runs TaskValidator on each entry of TasksDTO.Tasks, and skips the rule entirely when that list
 * is null.
 */
using FluentValidation;
using TelvoLia.SDK.DTO.Tasks;

namespace TelvoLia.SDK.ApiGW.Validators;

public class TasksValidator : AbstractValidator<TasksDTO>
{
	public TasksValidator()
	{
		RuleForEach(@_ => @_.Tasks)
			.SetValidator(new TaskValidator())
			.When(t => t.Tasks != null);
	}
}
