/*
 * Puts System.IO.FileSystemWatcher behind IFileSystemWatcher. Path, Filter, NotifyFilter and
 * EnableRaisingEvents read and write the inner watcher directly. Its Created, Changed and Error
 * events are re-raised through this object's own events, keeping the original sender and
 * arguments, so subscribers see the inner watcher as sender. Dispose detaches the forwarding
 * handlers and then disposes the inner watcher.
 */
using System.IO;
using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers;

public class FileSystemWatcher : IFileSystemWatcher
{
    /// <summary>
    /// This is the same instance the forwarding handlers are attached to, so settings changed
    /// through it also affect this wrapper.
    /// </summary>
    public System.IO.FileSystemWatcher Watcher { get; private set; }

    public FileSystemWatcher()
    {
        this.Watcher = new System.IO.FileSystemWatcher();
        this.Watcher.Created += this.OnCreated;
        this.Watcher.Changed += this.OnChanged;
        this.Watcher.Error += this.OnError;
    }

    public bool EnableRaisingEvents
    {
        get
        {
            return this.Watcher.EnableRaisingEvents;
        }

        set
        {
            this.Watcher.EnableRaisingEvents = value;
        }
    }

    public string Path
    {
        get
        {
            return this.Watcher.Path;
        }

        set
        {
            this.Watcher.Path = value;
        }
    }

    public NotifyFilters NotifyFilter
    {
        get
        {
            return this.Watcher.NotifyFilter;
        }

        set
        {
            this.Watcher.NotifyFilter = value;
        }
    }

    public string Filter
    {
        get
        {
            return this.Watcher.Filter;
        }

        set
        {
            this.Watcher.Filter = value;
        }
    }

    /// <summary>
    /// These stay null until someone subscribes; the forwarding methods check with a
    /// null-conditional call before raising.
    /// </summary>
    public event FileSystemEventHandler Created;
    public event FileSystemEventHandler Changed;
    public event ErrorEventHandler Error;

    private void OnCreated(object sender, FileSystemEventArgs args)
    {
        this.Created?.Invoke(sender, args);
    }

    private void OnChanged(object sender, FileSystemEventArgs args)
    {
        this.Changed?.Invoke(sender, args);
    }

    private void OnError(object sender, ErrorEventArgs args)
    {
        this.Error?.Invoke(sender, args);
    }

    public void Dispose()
    {
        // Handlers are removed before the inner watcher is disposed, so no further events are
        // forwarded from it.
        this.Watcher.Created -= this.OnCreated;
        this.Watcher.Changed -= this.OnChanged;
        this.Watcher.Error -= this.OnError;
        this.Watcher?.Dispose();
        GC.SuppressFinalize(this);
    }
}
