/*
 * Declares equ8 session, mode, event and configuration enums; mode and event ids use uint.
 */
namespace equ8 {
	public enum equ8_session {
		server,
		p2p
	}

	public enum equ8_mode : uint {
		disabled,
		production,
		integration
	}
	public enum equ8_event_id : uint {
		none,
		error,
		send_request,
		status,
	}
	public enum equ8_conf {
		protection_flags,
	}
}
