/*
 * Keeps a loading flag, with optional re-rendering, for derived components.
 */
namespace Brivinix.PasswordManager.Client.Components.Abstract;

public class LoaderBase : ComponentBase
{
    protected bool _loading;

    /// <summary>
    /// Returns true when a load is already running, unless skipValidation is set, so the caller can
    /// back off; otherwise it sets the flag and returns false.
    /// </summary>
    protected virtual bool LoadingStart(bool skipValidation = false, bool stateHasChanged = false)
    {
        if (!skipValidation && _loading)
        {
            return true;
        }
        _loading = true;
        if (stateHasChanged)
        {
            StateHasChanged();
        }
        return false;
    }

    protected virtual void LoadingEnd(bool stateHasChanged = false)
    {
        _loading = false;
        if (stateHasChanged)
        {
            StateHasChanged();
        }
    }
}
