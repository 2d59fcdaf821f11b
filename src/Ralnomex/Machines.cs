/*
 * Turns a connection configuration into a machine object chosen by its type: a local machine, an
 * SSH machine built from SSH.NET connection info, or a remote machine reached by its host string.
 * For SSH, the host may carry a port after its last colon, and the user name, the password or
 * private key file, a fixed timeout and an optional text encoding are put into one ConnectionInfo
 * before the machine is built. A null config or an unrecognised type yields null rather than an
 * exception.
 */
using Renci.SshNet;
using System;
using System.Text;

namespace Ralnomex
{
    public static class Machines
    {
        public static IMachine GetMachine( ConnectConfig connectConfig )
        {
            if( connectConfig == null )
                return null;

            switch( connectConfig.Type )
            {
                case MachineType.Local: return new LocalMachine();
                case MachineType.RemoteSSH: return new RemoteSSHMachine(connectConfig.OS, Connect(connectConfig));
                case MachineType.RemoteRalnomex: return new RemoteRalnomexMachine( connectConfig.Host ?? throw new Exception("Not set Host") );
                default: return null;
            }
        }

        private static ConnectionInfo Connect( ConnectConfig connectConfig )
        {
            var host = connectConfig.Host;
            if( string.IsNullOrEmpty( host ) )
                throw new Exception( "Not set Host" );

            int port = 22;
            // Example: "build:2222" gives host "build" and port 22 becomes 2222; if the text after
            // the colon does not parse, the empty catch keeps port 22 and the whole string as the
            // host.
            var portIndex = host.LastIndexOf(':');
            if( portIndex > -1 )
                try
                {
                    port = Convert.ToInt32( host.Substring( portIndex + 1 ) );
                    host = host.Substring( 0, portIndex );
                }
                catch { }

            var userName = connectConfig.UserName;
            var password = connectConfig.Password;
            var identity = connectConfig.Identity;
            
            ConnectionInfo connection;
            // A non-empty identity selects key-file authentication, and the password is then not
            // used.
            if( string.IsNullOrEmpty( identity ) )
                connection = new ConnectionInfo( host, port, userName,
                    new PasswordAuthenticationMethod( userName, password ) );
            else
                connection = new ConnectionInfo( host, port, userName,
                    new PrivateKeyAuthenticationMethod( userName, new PrivateKeyFile( identity ) ) );
            
            connection.Timeout = TimeSpan.FromSeconds( 200 );

            if( !string.IsNullOrEmpty( connectConfig.Encoding ) )
            {
                // Registering the code-pages provider lets GetEncoding resolve legacy code-page
                // names that .NET Core does not include by default.
                Encoding.RegisterProvider( CodePagesEncodingProvider.Instance );
                connection.Encoding = Encoding.GetEncoding( connectConfig.Encoding );
            }

            return connection;
        }
    }
}
