// The page side of the program's script bridge (Renvaren.UI.WindowsMobile.BaseJSBridge).
// A page sends a command as (id, name, JSON data) to window.CrmBridge.processCommand (the
// Chromium view) or window.external.ProcessCommand (the WebBrowser view); the program answers
// with MobileCRM.bridge.setResponse(id, value), which must return "OK", or setError(id, text).
var MobileCRM = {
	ObservableObject: function (props) {
		for (var name in props)
			this[name] = props[name];
	},
	bridge: {
		_handlers: {},
		_lastId: 0,
		command: function (name, data, success, failure) {
			var id = String(++this._lastId);
			this._handlers[id] = { success: success, failure: failure };
			var text = data === undefined ? null : JSON.stringify(data);
			if (window.CrmBridge)
				window.CrmBridge.processCommand(id, name, text);
			else
				window.external.ProcessCommand(id, name, text);
		},
		_take: function (id) {
			var handler = this._handlers[id];
			delete this._handlers[id];
			return handler || {};
		},
		setResponse: function (id, value) {
			var success = this._take(id).success;
			try {
				if (success)
					success(value);
			} catch (e) {
				return e.message;
			}
			return "OK";
		},
		setError: function (id, text) {
			var failure = this._take(id).failure;
			if (failure)
				failure(text);
		},
		// Global events (WebController.RaiseGlobalEvent) that these pages don't handle.
		_raiseGlobalEvent: function (name, args) {
		}
	}
};

// Shows a command's error in the page's element with id "error".
function showError(text) {
	document.getElementById("error").textContent = text;
}
