/*
 * Rebuilds a resource package whenever files change under a watched directory and hands the bytes
 * to a callback. PathWatcher wraps a recursive FileSystemWatcher and reports every change as its
 * directory and name. ResourceBuilderWatcher owns a list of them and answers each report with
 * ResourceBuilder.MakeCRCC. A SemaphoreSlim of one lets a single build and callback run at a time;
 * changes that arrive while one runs are dropped, not queued. Each Start first stops and discards
 * the previous watchers.
 */
namespace Ralnomex
{
    internal class PathWatcher
    {
        private String _path;
        private String _name;

        private FileSystemWatcher _watcher;
        internal Action<String, String>? OnChangedAction;

        internal PathWatcher(String path, String name)
        {
            _path = path;
            _name = name;

            // "*.*" with IncludeSubdirectories covers every file below path. All notify filters
            // are on, so even attribute or access-time changes trigger a rebuild.
            _watcher = new FileSystemWatcher(path, "*.*")
            {
                NotifyFilter = NotifyFilters.FileName
                             | NotifyFilters.DirectoryName
                             | NotifyFilters.Attributes
                             | NotifyFilters.Size
                             | NotifyFilters.LastWrite
                             | NotifyFilters.LastAccess
                             | NotifyFilters.CreationTime
                             | NotifyFilters.Security
            };

            _watcher.Changed += OnChanged;
            _watcher.Created += OnChanged;
            _watcher.Deleted += OnChanged;
            _watcher.Renamed += OnChanged;

            _watcher.IncludeSubdirectories = true;
            _watcher.EnableRaisingEvents = true;
        }

        internal void Change()
        {
            // The action gets the watched directory and its name, not the file that changed.
            OnChangedAction?.Invoke(_path, _name);
        }

        internal void Stop()
        {
            // The action is cleared first, so an event raised while unsubscribing does nothing.
            OnChangedAction = null;
            _watcher.EnableRaisingEvents = false;

            _watcher.Changed -= OnChanged;
            _watcher.Created -= OnChanged;
            _watcher.Deleted -= OnChanged;
            _watcher.Renamed -= OnChanged;
        }

        private void OnChanged(Object sender, FileSystemEventArgs e)
        {
            Change();
        }
    }

    internal class ResourceBuilderWatcher
    {
        private List<PathWatcher> _pathWatchers = new List<PathWatcher>();

        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);
        private String? _defines = null;
        private Func<String, Byte[], Task>? _changeAction = null;

        private void ChangedAction(String path, String name)
        {
            // Drops the change while a build or callback holds the semaphore. The check and Wait
            // are two steps, so two events arriving together can both pass, and the second then
            // waits.
            if (_semaphore.CurrentCount == 0)
            {
                return;
            }

            _semaphore.Wait();

            ResourceBuilder builder = new ResourceBuilder(_defines)
            {
                LogMessage = (text) => Console.WriteLine(text)
            };
            Byte[]? data;
            try
            {
                data = builder.MakeCRCC(path, name);
            }
            catch
            {
                // A failed build frees the semaphore, so the next change builds again.
                _semaphore.Release();
                throw;
            }
            if (data != null && _changeAction != null)
            {
                // The callback runs on the thread pool, and the semaphore stays held until it
                // finishes, so changes during that time are ignored.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _changeAction(name, data);
                    }
                    catch (Exception ex)
                    {
                        // Callback errors are printed and go no further.
                        Console.WriteLine(ex.Message ?? "");
                    }
                    finally
                    {
                        _semaphore.Release();
                    }
                });

            }
            else
            {
                _semaphore.Release();
            }

        }

        public void Stop()
        {
            foreach (var watcher in _pathWatchers)
            {
                watcher.Stop();
            }
            _pathWatchers.Clear();
        }

        public void Start(String path, String name, Func<String, Byte[], Task>? changeAction)
        {
            Stop();
            // This overload clears the defines, so its builds use no macros.
            _defines = null;

            _changeAction = changeAction;
            _pathWatchers.Add(new PathWatcher(path, name) { OnChangedAction = ChangedAction });
        }

        /// <summary>
        /// Forces a build for every watched path. While the first callback holds the semaphore, the
        /// builds for the other paths may be dropped.
        /// </summary>
        public void Change()
        {
            foreach (var watcher in _pathWatchers)
            {
                watcher.Change();
            }
        }

        public void Start(List<String> paths, String? defines, Func<String, Byte[], Task>? changeAction)
        {
            Stop();
            _defines = defines;

            _changeAction = changeAction;
            foreach (var path in paths)
            {
                // Paths that are not existing directories are skipped. The name is the last
                // segment without its extension, so /work/ui.res gives ui.
                if (Directory.Exists(path))
                {
                    String name = Path.GetFileNameWithoutExtension(path);
                    _pathWatchers.Add(new PathWatcher(path, name) { OnChangedAction = ChangedAction });
                }
            }

        }
    }
}
