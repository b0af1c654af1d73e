#!/usr/bin/env bash
# Stand-in for the program's Windows installer: writes the values it leaves under
# HKEY_CURRENT_USER\Software\MidaDor\MidaDorSearch into Mono's registry (~/.mono/registry) and makes the
# application data folder. Folders and Extensions start empty, so the first start asks for them.
# It writes no registration (RegName, RegCode) and no evaluation date (CLSID). Does nothing once installed.
set -e
data="${1:-$HOME/.config/MidaDor/MidaDorSearch}"
key="$HOME/.mono/registry/CurrentUser/software/midador/midadorsearch"
grep -qs 'name="ApplicationData"' "$key/values.xml" && exit 0
mkdir -p "$data" "$key"
cat > "$key/values.xml" <<XML
<values>
<value name="ApplicationData" type="string">$data</value>
<value name="Extensions" type="string"></value>
<value name="AllowBuild" type="string">true</value>
<value name="NavigatorNag" type="string">true</value>
<value name="Folders" type="string"></value>
</values>
XML
