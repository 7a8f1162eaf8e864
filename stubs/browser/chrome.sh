#!/bin/sh
# Stand-in for the Chrome executable that SsoBrowser starts; it is not a browser. It follows the
# --app= sign-in address with curl, redirects included, so the stand-in server's approval reaches
# Remote's loopback address without a person. With REMOTE_BROWSER set (for example
# /usr/bin/chromium), it hands the same arguments to that browser instead, to show the page.
[ -n "$REMOTE_BROWSER" ] && exec "$REMOTE_BROWSER" "$@"
for argument in "$@"; do
	case "$argument" in
		--app=*) exec curl -sSL -o /dev/null "${argument#--app=}" ;;
	esac
done
exit 2
