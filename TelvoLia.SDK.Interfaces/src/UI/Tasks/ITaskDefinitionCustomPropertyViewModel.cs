/*
 * One task definition custom property, placed at Index, with a check state and a command for
 * choosing the sort field.
 */
namespace TelvoLia.SDK.Interfaces.UI.Tasks;

public interface ITaskDefinitionCustomPropertyViewModel : IViewModelBase
{
    TaskDefinitionCustomProperty CustomProperty { get; }
    int Index { get; }
    bool IsChecked { get; set; }

    ICommand ChangeSortFieldCommand { get; }
}
