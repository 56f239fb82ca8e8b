/*
 * Declares the managed bindings to the native lib_dfu.dll firmware-update library, and enums that
 * give names to fixed integer values on the managed side. libdfu_start takes a callback and
 * returns an opaque instance handle. That IntPtr is the first argument to connect, disconnect,
 * enter_dfu_mode, start_download, abort and exit, so start has to run before any of them.
 * libdfu_get_file_info is the one entry point that needs no handle. Four public delegate types for
 * status, progress, log and port-list notifications are also declared here.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Melody_DFU
{
    /// <summary>
    /// Notification signatures: a status text with a completion flag, an integer percent, a log
    /// line flagged as status or not, and an array of port names.
    /// </summary>
    public delegate void StatusDelegate(string str, bool complete);
    public delegate void ProgressDelegate(int percent);
    public delegate void LogDelegate(bool isStatus, string str);
    public delegate void AvailableComPorts(string[] ports);
    
    internal static class NativeMethods
    {
        /// <summary>
        /// No UnmanagedFunctionPointer attribute is given, so this is marshaled to native code as a
        /// function pointer with the default Winapi convention (stdcall on Windows). The marshaler
        /// does not keep the delegate passed to libdfu_start reachable. The caller must hold it,
        /// for example in a field, for as long as the native instance lives, or later native
        /// callbacks run into a collected delegate.
        /// </summary>
        public delegate void dfu_callback(int e, int op, int bytes_done, int bytes_total, float percent, int result);

        /// <summary>
        /// Values are explicit so they line up with integers crossing the native boundary. Casting
        /// an int that has no matching member, such as 6, still succeeds, and ToString then yields
        /// "6".
        /// </summary>
        internal enum dfu_event
        {
            dfu_event_idle = 0,
            dfu_event_connected = 1,
            dfu_event_disconnected = 2,
            dfu_event_started = 3,
            dfu_event_in_progress = 4,
            dfu_event_complete = 5
        }

        internal enum dfu_operation
        {
            dfu_operation_inactive = 0,
            dfu_operation_idle = 1,
            dfu_operation_reconfigure = 2,
            dfu_operation_upload = 3,
            dfu_operation_download = 4,
            dfu_operation_manifest = 5
        }

        /// <summary>
        /// Zero is success and every other member is a failure code. Values run without gaps from 0
        /// to 117, so Enum.IsDefined or a range check tells whether an integer names a known
        /// result.
        /// </summary>
        internal enum dfu_result
        {
            success = 0,
            aborted = 1,
            fail_unknown = 2,
            fail_unimplemented = 3,
            fail_os = 4,
            fail_exception = 5,
            fail_no_transport = 6,
            fail_no_upload = 7,
            fail_no_download = 8,
            fail_file_create = 9,
            fail_file_open = 10,
            fail_file_short = 11,
            fail_file_suffix = 12,
            fail_file_read = 13,
            fail_file_crc = 14,
            fail_file_vendor = 15,
            fail_file_product = 16,
            fail_reply_short = 17,
            fail_reply_long = 18,
            fail_dfu_target = 19,
            fail_dfu_file = 20,
            fail_dfu_write = 21,
            fail_dfu_erase = 22,
            fail_dfu_check_erased = 23,
            fail_dfu_prog = 24,
            fail_dfu_verify = 25,
            fail_dfu_address = 26,
            fail_dfu_not_done = 27,
            fail_dfu_firmware = 28,
            fail_dfu_vendor_num = 29,
            fail_dfu_vendor_str = 30,
            fail_dfu_usbr = 31,
            fail_dfu_por = 32,
            fail_dfu_unknown = 33,
            fail_dfu_stalledpkt = 34,
            fail_usb_open = 35,
            fail_usb_id = 36,
            fail_usb_desc_short = 37,
            fail_usb_desc_long = 38,
            fail_usb_desc_bad = 39,
            fail_usb_no_dfu = 40,
            fail_usb_none = 41,
            fail_usb_ps_read = 42,
            fail_usb_buffer = 43,
            fail_hci_unknown_cmd = 44,
            fail_hci_no_connection = 45,
            fail_hci_hardware_fail = 46,
            fail_hci_page_timeout = 47,
            fail_hci_auth_fail = 48,
            fail_hci_err_key_missing = 49,
            fail_hci_memory_full = 50,
            fail_hci_connect_timeout = 51,
            fail_hci_max_connect = 52,
            fail_hci_max_sco = 53,
            fail_hci_acl_exists = 54,
            fail_hci_cmd_disallowed = 55,
            fail_hci_host_rej_resource = 56,
            fail_hci_host_rej_security = 57,
            fail_hci_host_rej_personal = 58,
            fail_hci_host_timeout = 59,
            fail_hci_unsupported = 60,
            fail_hci_invalid_params = 61,
            fail_hci_term_user = 62,
            fail_hci_term_resource = 63,
            fail_hci_term_off = 64,
            fail_hci_term_local = 65,
            fail_hci_repeated = 66,
            fail_hci_no_pairing = 67,
            fail_hci_lmp_unknown = 68,
            fail_hci_unsupported_rem = 69,
            fail_hci_sco_offset = 70,
            fail_hci_sco_interval = 71,
            fail_hci_sco_air_mode = 72,
            fail_hci_lmp_invalid = 73,
            fail_hci_unspecified = 74,
            fail_hci_lmp_unsupported = 75,
            fail_hci_role_change = 76,
            fail_hci_lmp_timeout = 77,
            fail_hci_lmp_error = 78,
            fail_hci_lmp_not_allowed = 79,
            fail_hci_unknown = 80,
            fail_mode_no_dfu = 81,
            fail_mode_not_idle = 82,
            fail_mode_not_dnload_busy = 83,
            fail_mode_not_dnload_idle = 84,
            fail_mode_not_manifest = 85,
            fail_com_open = 86,
            fail_com_start = 87,
            fail_com_connect = 88,
            fail_com_none = 89,
            fail_com_fail = 90,
            fail_com_timeout = 91,
            fail_com_timeout_tx = 92,
            fail_com_timeout_rx = 93,
            fail_com_short = 94,
            fail_com_long = 95,
            fail_com_buffer = 96,
            fail_com_mismatched = 97,
            fail_bccmd_no_such_varid = 98,
            fail_bccmd_too_big = 99,
            fail_bccmd_no_value = 100,
            fail_bccmd_bad_req = 101,
            fail_bccmd_no_access = 102,
            fail_bccmd_read_only = 103,
            fail_bccmd_write_only = 104,
            fail_bccmd_error = 105,
            fail_bccmd_permission_denied = 106,
            fail_bccmd_unknown = 107,
            fail_btw_error = 108,
            fail_btw_not_suppored = 109,
            fail_btw_busy = 110,
            fail_btw_file = 111,
            fail_btw_download = 112,
            fail_btw_system = 113,
            fail_btw_vendor = 114,
            fail_btw_start_dfu = 115,
            fail_btw_status_short = 116,
            fail_btw_status_long = 117
        }

        /// <summary>
        /// UART is set to 1 and USB follows implicitly as 2. No member has the value 0, so
        /// default(dfu_transport) matches neither name.
        /// </summary>
        internal enum dfu_transport
        {
            UART = 1,
            USB
        }

        /// <summary>
        /// Returns the opaque instance handle that every handle-taking call below requires. The
        /// callback passed here must stay alive as long as the instance does.
        /// </summary>
        [DllImport("lib_dfu.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "libdfu_start")]
        internal static extern IntPtr libdfu_start(dfu_callback callback);

        [DllImport("lib_dfu.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "libdfu_exit")]
        internal static extern int libdfu_exit(IntPtr inst);

        /// <summary>
        /// The explicit LPStr attribute overrides CharSet.Unicode for this parameter. The path is
        /// therefore sent as a null-terminated ANSI string, and characters outside the system code
        /// page may be replaced.
        /// </summary>
        [DllImport("lib_dfu.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "libdfu_connect")]
        internal static extern int libdfu_connect(IntPtr inst, [MarshalAs(UnmanagedType.LPStr)] string path, dfu_transport transport);

        /// <summary>
        /// This is the only handle call with no return value, so a failure to disconnect cannot be
        /// observed from managed code.
        /// </summary>
        [DllImport("lib_dfu.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "libdfu_disconnect")]
        internal static extern void libdfu_disconnect(IntPtr inst);

        [DllImport("lib_dfu.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "libdfu_enter_dfu_mode")]
        internal static extern int libdfu_enter_dfu_mode(IntPtr inst);

        /// <summary>
        /// The filename is marshaled the same way as the path in libdfu_connect: as an ANSI string,
        /// despite CharSet.Unicode.
        /// </summary>
        [DllImport("lib_dfu.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "libdfu_start_download")]
        internal static extern int libdfu_start_download(IntPtr inst, [MarshalAs(UnmanagedType.LPStr)] string filename);

        [DllImport("lib_dfu.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "libdfu_abort")]
        internal static extern int libdfu_abort(IntPtr inst);

        /// <summary>
        /// Needs no instance handle. The StringBuilder is passed as a writable ANSI buffer sized by
        /// its capacity, since ANSI is the DllImport default CharSet. The caller must therefore
        /// give it enough capacity for the comment before the call. The three ref UInt16 values are
        /// read back after the call returns.
        /// </summary>
        [DllImport("lib_dfu.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "libdfu_get_file_info")]
        internal static extern int libdfu_get_file_info([MarshalAs(UnmanagedType.LPStr)] string file, StringBuilder comment, ref UInt16 vendor, ref UInt16 product, ref UInt16 device);
    }
}
