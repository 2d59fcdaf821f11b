/*
 * Runs machine operations on a remote host through a gRPC service: Connect opens an HTTP channel
 * with no timeout, builds the client and asks the host for its OS, which then decides path
 * separators and path combining. Each file, directory and timestamp call sends one request and
 * turns a non-empty error string in the reply into an exception. Uploads stream one metadata
 * message and then chunks of at most 3 MiB, and Execute reads streamed output lines until a result
 * message arrives. Before Connect sets the client, the null-conditional calls do nothing and
 * return empty results, while UploadFile and Execute throw.
 */
using Ralnomex.Remote;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Net.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Ralnomex
{
    internal class RemoteRalnomexMachine : BaseMachine
    {
        private string _host;
        private GrpcChannel _channel;
        private Remote.Remote.RemoteClient _client;
        /// <summary>
        /// Upload chunk size in bytes, 3 * 1024 * 1024.
        /// </summary>
        private const int _maxSize = 3145728; //3M

        internal RemoteRalnomexMachine( string host )
        {
            _host = host;
        }

        protected override string GetHost()
        {
            string host = _host;
            // Cuts at the first colon, so "buildhost:5000" gives "buildhost".
            var portIndex = _host.IndexOf(":");
            if( portIndex > -1 )
                host = host.Substring( 0, portIndex );

            return host;
        }

        protected override char GetDirectorySeparatorChar()
        {
            if( OS != MachineOS.Windows )
                return '/';
            else
                return '\\';
        }

        public override string Combine( string pathBase, params string[] paths )
        {
            if( OS != MachineOS.Windows )
                return PathCombine.UnixCombine( pathBase, paths );
            else
                return PathCombine.WinCombine( pathBase, paths );
        }

        public override async Task Connect()
        {
            await base.Connect();
            // An infinite timeout keeps long uploads and long-running Execute streams from being
            // cut off by HttpClient's default timeout.
            var httpClient = new System.Net.Http.HttpClient( new System.Net.Http.HttpClientHandler() )
            { Timeout = Timeout.InfiniteTimeSpan };

            // The address is plain http with the stored host, port included; DisposeHttpClient
            // makes the channel dispose this HttpClient when it is disposed.
            _channel = GrpcChannel.ForAddress( "http://" + _host, new GrpcChannelOptions
            {
                DisposeHttpClient = true,
                HttpClient = httpClient
            } );

            _client = new Remote.Remote.RemoteClient( _channel );

            // The integer result is cast straight to MachineOS, so both sides must use the same
            // enum values.
            var reply = _client.GetOS( new VoidRequest() );
            CheckError( reply.Error );
            OS = (MachineOS)reply.Result;
        }

        public override async Task Disconnect()
        {
            // Clearing the field before the await means a second Disconnect, or the process-exit
            // handler, finds null and does not shut the channel down again.
            var channel = _channel;
            _channel = null;
            if( channel != null )
            {
                await channel.ShutdownAsync();
                channel.Dispose();
            }
            await base.Disconnect();
        }

        public override string GetHomePath()
        {
            var result = _client?.GetHomePath( new VoidRequest() );
            CheckError( result?.Error );
            // Returns an empty string when there is no client.
            return result?.Result ?? "";
        }

        /// <summary>
        /// A null or empty error means success, which also covers replies that are null because no
        /// client exists.
        /// </summary>
        private void CheckError( string error )
        {
            if( !string.IsNullOrEmpty( error ) )
                throw new Exception( error );
        }

        public override void CreateDirectory( string remotePath )
        {
            var reply = _client?.CreateDirectory( new CreateDirectoryRequest { Path = remotePath } );
            CheckError( reply?.Error );
        }

        public override FileSyncInfo GetRemoteInfo( string remotePath )
        {
            var result = _client?.GetRemoteInfo( new GetRemoteInfoRequest { Path = remotePath } );
            CheckError( result?.Error );

            // The reply data is UTF-8 JSON; empty data, or no client, returns null.
            var text = result?.Data.ToStringUtf8();
            if( string.IsNullOrEmpty( text ) )
                return null;

            return JsonConvert.DeserializeObject<FileSyncInfo>( text );
        }

        public override async Task UploadFile( string localPath, string remotePath )
        {
            if( _client == null )
                throw new InvalidOperationException( "Remote client not initialized" );

            // The first message carries only the target path as metadata, and every later message
            // carries raw file bytes.
            using var call = _client.UploadFile();
            using( var stream = File.OpenRead( localPath ) )
            {
                await call.RequestStream.WriteAsync( new UploadFileRequest
                {
                    Metadata = new MetaData { FileName = remotePath }
                } );

                // Example: a 7 MiB file is sent as two 3 MiB reads into this same array, then a
                // new 1 MiB array for the remainder; the loop stops once the position reaches the
                // length.
                var part = new byte[ _maxSize ];
                while( stream.Length - stream.Position > 0 )
                {
                    if( ( stream.Length - stream.Position ) <= _maxSize )
                        part = new byte[ stream.Length - stream.Position ];

                    await stream.ReadAsync( part );
                    await call.RequestStream.WriteAsync( new UploadFileRequest
                    {
                        Data = new Data { Content = UnsafeByteOperations.UnsafeWrap( part ) }
                    } );
                }
            }

            // Completing the request stream marks the end of the chunks, and awaiting the call
            // then yields the server's single reply.
            await call.RequestStream.CompleteAsync();
            VoidReply response = await call;

            CheckError( response?.Error );
        }

        public override void SetDirectoryLastWriteTime( string remotePath, DateTime lastWriteTime )
        {
            // The DateTime converts implicitly to DateTimeOffset, so its Kind decides the offset
            // before the value is sent as a UTC timestamp.
            var response = _client?.SetDirectoryLastWriteTime( new SetDirectoryLastWriteTimeRequest
            {
                Path = remotePath,
                LastWriteTime = Timestamp.FromDateTimeOffset( lastWriteTime )
            } );
            CheckError( response?.Error );
        }

        public override void SetFileLastWriteTime( string remotePath, DateTime lastWriteTime )
        {
            var response = _client?.SetFileLastWriteTime( new SetFileLastWriteTimeRequest
            {
                Path = remotePath,
                LastWriteTime = Timestamp.FromDateTimeOffset( lastWriteTime )
            } );
            CheckError( response?.Error );
        }

        public override async Task<int> Execute( string command, string workingPath, List<string> output = null, LogAction log = null, Dictionary<string, string> answers = null, Dictionary<string, string> replaces = null, Func<string, string, string> getExecuteCommandFunc = null )
        {
            // The handler is attached only for the length of this call, so exiting the process
            // shuts the channel down while a command is still streaming; the finally block removes
            // it again.
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;

            try
            {
                if( _client == null )
                    throw new InvalidOperationException( "Remote client not initialized" );

                using var call = _client.Execute();
                await call.RequestStream.WriteAsync( new ExecuteRequest
                {
                    ExecuteCommand = new ExecuteCommand
                    {
                        Command = command,
                        WorkingPath = workingPath ?? ""
                    }
                } );

                // Output lines come before the result; the first result message ends the method
                // with its code, or throws if it carries an error.
                while( await call.ResponseStream.MoveNext() )
                {
                    var reply = call.ResponseStream.Current;
                    if( reply.ExecuteResult != null )
                    {
                        CheckError( reply.ExecuteResult.Error );
                        return reply.ExecuteResult.Result;
                    }
                    else if( reply.Output != null )
                    {
                        var line = reply.Output.Line;
                        // Each pair is applied in dictionary order before logging and collecting,
                        // for example {"secret": "***"} turns "pw=secret" into "pw=***".
                        if( replaces != null )
                            foreach( var item in replaces )
                                line = line.Replace( item.Key, item.Value );

                        log?.Invoke( line );
                        output?.Add( line );
                    }
                }
            }
            finally
            {
                AppDomain.CurrentDomain.ProcessExit -= CurrentDomain_ProcessExit;
            }
            
            // Reached only when the response stream ends without a result message.
            return -1;
        }

        public override Task RemoveDir( string remotePath, Progress progress = null )
        {
            var reply = _client?.RemoveDir( new RemoveDirRequest { Path = remotePath } );
            CheckError( reply?.Error );
            // Progress is reported only after the reply shows no error, with the path in the
            // machine's own form; the work itself is synchronous.
            progress?.Report( "Remove: " + PathToMachinePath( remotePath ) );
            return Task.CompletedTask;
        }

        public override Task RemoveFile( string remotePath, Progress progress = null )
        {
            var reply = _client?.RemoveFile( new RemoveFileRequest { Path = remotePath } );
            CheckError( reply?.Error );
            progress?.Report( "Remove: " + PathToMachinePath( remotePath ) );
            return Task.CompletedTask;
        }

        /// <summary>
        /// Blocks on channel shutdown while the process exits; once Disconnect has cleared the
        /// channel, nothing happens.
        /// </summary>
        private void CurrentDomain_ProcessExit( object sender, EventArgs e ) =>
            _channel?.ShutdownAsync().Wait();

        #region not impl
        /// <summary>
        /// Each member in this region always throws NotSupportedException, so callers of this
        /// machine type must not use them.
        /// </summary>
        public override void WriteAllText( string remoteFilePath, string text ) =>
            throw new NotSupportedException();
        public override bool Exists( string remotePath ) =>
            throw new NotSupportedException();
        public override string GetSymbolicLink( string remotePath ) =>
            throw new NotSupportedException();
        public override Task DownloadFile( string localPath, string remotePath ) =>
            throw new NotSupportedException();
        public override string ExecuteCommand( string command ) =>
            throw new NotSupportedException();
        public override string FindFile( string remotePath, string mask ) =>
            throw new NotSupportedException();
        public override void MakeExecute( string remotePath ) =>
            throw new NotSupportedException();
        #endregion //not impl
    }
}
