/*
 * Defines the four kinds a tree node view model can take.
 */
namespace S3FastBrowser.App.ViewModels;

public enum TreeNodeKind { Drive, Container, Folder, Placeholder }
