using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace VellaTor.Launcher.Cross.Controls;

// Pieces the code-built page (BuildLayout) and its folder row (XamlClosure_8.Build_2) ask for.
public partial class FolderMembersView
{
    public FolderMembersView()
    {
        BuildLayout();
        // The empty state's button is the page's Add folder.
        this.Get<EmptyStateView>("FoldersEmptyState").PrimaryClicked += (_, _) => AddFolderRequested?.Invoke(this, EventArgs.Empty);
    }

    private StackPanel PageContent => this.Get<StackPanel>(nameof(PageContent));

    private static Styles CreateBaseStyles() => ViewBaseStyles.CreateBase();
    private static Styles CreateOverrideStyles() => ViewBaseStyles.CreateOverrides();

    /// <summary>One folder row per item; the row's handlers are this view's, reached as the template's root object.</summary>
    private IDataTemplate CreateWideFolderRowTemplate() =>
        new FuncDataTemplate<FolderViewModel>((_, _) => (Control)XamlClosure_8.Build_2(new RowServices(this)));

    private partial class XamlClosure_8
    {
        private static object Build_3(IServiceProvider serviceProvider) => MemberAvatarsPanelTemplate.Build()!;
        private static object Build_4(IServiceProvider serviceProvider) => BuildMemberAvatar();
    }

    private sealed class RowServices(FolderMembersView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
