// Stand-in for SQL Prompt's options (ZalriLio.SqlPrompt.Metadata.Options): the two settings TabCreator reads.
// The program that loads TabHistory hands in the instance.
namespace ZalriLio.SqlPrompt.Metadata.Options
{
    public interface ITabMagicOptions
    {
        int MaximumNumberOfTabsToRestore { get; }
        int MaximumNumberOfConnectionsToRestorePerTab { get; }
    }
}
