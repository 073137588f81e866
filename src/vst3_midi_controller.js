// MIDI Remote script for Cubase and Nuendo: maps the eight pads of MIDI Controller (notes 36 to 43
// on channel 1 of the "MIDI Controller" port) to the transport and to Edit/Undo. The host's values
// go back to the same port, so the pads light up in the page.
var midiremote_api = require('midiremote_api_v1')

var deviceDriver = midiremote_api.makeDeviceDriver('vst3', 'midi_controller', 'MIDI Controller')

var midiInput = deviceDriver.mPorts.makeMidiInput()
var midiOutput = deviceDriver.mPorts.makeMidiOutput()

deviceDriver.makeDetectionUnit().detectPortPair(midiInput, midiOutput)
    .expectInputNameEquals('MIDI Controller')
    .expectOutputNameEquals('MIDI Controller')

var FIRST_NOTE = 36
var pads = []
for (var i = 0; i < 8; ++i) {
    var pad = deviceDriver.mSurface.makeButton(i * 2, 0, 2, 2)
    pad.mSurfaceValue.mMidiBinding
        .setInputPort(midiInput)
        .setOutputPort(midiOutput)
        .bindToNote(0, FIRST_NOTE + i)
    pads.push(pad)
}

var page = deviceDriver.mMapping.makePage('Transport')
var transport = page.mHostAccess.mTransport.mValue

page.makeValueBinding(pads[0].mSurfaceValue, transport.mStart).setTypeToggle()
page.makeValueBinding(pads[1].mSurfaceValue, transport.mStop).setTypeToggle()
page.makeValueBinding(pads[2].mSurfaceValue, transport.mRecord).setTypeToggle()
page.makeValueBinding(pads[3].mSurfaceValue, transport.mCycleActive).setTypeToggle()
page.makeValueBinding(pads[4].mSurfaceValue, transport.mRewind)
page.makeValueBinding(pads[5].mSurfaceValue, transport.mForward)
page.makeValueBinding(pads[6].mSurfaceValue, transport.mMetronomeActive).setTypeToggle()
page.makeCommandBinding(pads[7].mSurfaceValue, 'Edit', 'Undo')
