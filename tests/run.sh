#!/usr/bin/env bash
# Runs each job of the bridge as the browser starts it, through stubs/browser.sh, each in a fresh data folder.
cd "$(dirname "$0")/.." || exit 2
passed=0 failed=0
ok() { local name=$1; shift; if "$@"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $name"; fi; }
fresh() { export LAKESIDE_DATA_DIR=$(mktemp -d); }
send() { stubs/browser.sh "$1"; }

fresh
ok "a ping from chrome answers true" [ "$(send '{"type":"ping","browser":"chrome"}')" = '{"value":true}' ]
ok "a ping from chrome records the time" grep -qE '^[0-9]{4}-[0-9]{2}-[0-9]{2}T' "$LAKESIDE_DATA_DIR/extension-chrome.txt"
fresh
ok "a ping from another browser answers true" [ "$(send '{"type":"ping","browser":"firefox"}')" = '{"value":true}' ]
ok "a ping from another browser records nothing" [ ! -e "$LAKESIDE_DATA_DIR/extension-firefox.txt" ]

ok "a wrong origin is refused" [ "$(ORIGIN=chrome-extension://other/ send '{"type":"ping","browser":"chrome"}')" = '{"value":false,"message":"浏览器扩展来源不匹配。"}' ]
ok "an empty message is refused" [ "$(send '')" = '{"value":false,"message":"传入的图书数据过大。"}' ]
ok "a message shorter than its length is refused" grep -q '{"value":false' <(perl -e 'print pack("L", 10), "{}"' | mono out/bridge/Bridge.exe chrome-extension://ddblgbnnjnglimlannpjjkehikebmjlo/)

fresh
answer=$(send '{"type":"book","title":"第一本","text":"Tom & Jerry <3"}')
epub=${answer#'{"value":true,"data":"'}; epub=${epub%'"}'}
ok "a book answers true with its EPUB's path" [ "$answer" != "$epub" ]
ok "the EPUB is saved under materials/extension" [ "$(dirname "$epub")" = "$LAKESIDE_DATA_DIR/materials/extension" ]
ok "the EPUB starts with the stored mimetype" [ "$(head -c 58 "$epub" | tail -c 28)" = "mimetypeapplication/epub+zip" ]
ok "the EPUB's page holds the title and the text" grep -q '第一本.*Tom &amp; Jerry &lt;3' <(unzip -p "$epub" page.xhtml | tr -d '\n')
ok "a book keeps no request file" [ -z "$(ls "$LAKESIDE_DATA_DIR/engine")" ]
ok "a book with no title gives the engine's message" [ "$(send '{"type":"book","text":"B"}')" = '{"value":false,"message":"图书没有标题。"}' ]
ok "a book with no title keeps no request file" [ -z "$(ls "$LAKESIDE_DATA_DIR/engine")" ]

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
