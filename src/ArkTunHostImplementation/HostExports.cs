/*
 * Plain data structs, sequential by default, holding unmanaged pointers and integers; reordering
 * or retyping fields changes their memory layout.
 */
using System;

namespace ArkTunHostImplementation
{
    public struct SingConfig {
        public IntPtr data_path, log_level;
        public int log_max_size, log_max_backups, log_enabled, tls_insecure;
    }
    public struct SingNodeConfig {
        public IntPtr proxy_type, server_host, server_domain; public int server_port;
        public IntPtr security, password;
        public IntPtr reality_server_name, reality_public_key, reality_short_id;
        public IntPtr mode, tls_server_name;
    }
}
