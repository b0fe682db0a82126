local NUM_LIGHTS = 4
beacon = 0
sample_beacon = create_dataref("sample/c172/beacon","number","beacon_changed")
sample_lights = create_dataref("sample/c172/lights","array[" .. tostring(NUM_LIGHTS) .. "]")
sample_toggle = create_command("sample/c172/toggle_beacon","Toggle the beacon","beacon = 1 - beacon","","")
