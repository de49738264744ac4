// The recorder in the page: records the microphone into clips on a timeline and plays the
// timeline back. Positions are in samples at the context's sample rate unless named in seconds.
class VoiceRecorder {
    constructor(uid, { onStatus, onRecorderReady }) {
        this.uid = uid;
        this.onStatus = onStatus;
        this.clips = [];
        this.buffers = {};   // buffer id -> AudioBuffer
        this.pending = {};   // buffer id -> samples not yet posted
        this.samplePosition = 0;
        this.speechPercent = 0;
        this.recordLength = 0;
        this.ready = this.playing = this.recording = false;
        this.timer = setInterval(() => this.tick(), 200);
        this.open(onRecorderReady);
    }

    async open(onRecorderReady) {
        try {
            this.stream = await navigator.mediaDevices.getUserMedia({ audio: true });
            this.context = new AudioContext();
            this.source = this.context.createMediaStreamSource(this.stream);
            this.processor = this.context.createScriptProcessor(4096, 1, 1);
            this.processor.onaudioprocess = event => this.input(event.inputBuffer.getChannelData(0));
            this.source.connect(this.processor);
            this.processor.connect(this.context.destination);
            this.ready = true;
            this.status();
            onRecorderReady();
        } catch (e) {
            console.log('voicerecorder ' + this.uid + ': ' + e);
        }
    }

    input(samples) {
        var peak = 0;
        for (var s of samples)
            peak = Math.max(peak, Math.abs(s));
        this.speechPercent = Math.min(100, Math.round(peak * 100));
        if (this.recording) {
            this.chunks.push(new Float32Array(samples));
            this.recordLength += samples.length / this.context.sampleRate;
        }
    }

    get totalLength() {
        return this.clips.reduce((end, clip) => Math.max(end, clip.end), 0);
    }

    status(clip) {
        if (!this.ready)
            return;
        var rate = this.context.sampleRate;
        this.onStatus({
            ready: this.ready,
            playing: this.playing,
            recording: this.recording,
            position: this.samplePosition / rate,
            playLength: this.totalLength / rate,
            samplePosition: Math.round(this.samplePosition),
            recordLength: this.recordLength,
            speechPercent: this.speechPercent,
            clip
        });
    }

    tick() {
        if (this.playing) {
            this.samplePosition = this.playFrom + (this.context.currentTime - this.playStart) * this.context.sampleRate;
            if (this.samplePosition >= this.totalLength)
                this.stopPlaying(this.totalLength);
        }
        if (this.playing || this.recording)
            this.status();
    }

    record() {
        if (!this.ready || this.recording)
            return;
        this.stopPlaying(this.samplePosition);
        this.context.resume();
        this.chunks = [];
        this.recordLength = 0;
        this.recording = true;
        this.status();
    }

    stop() {
        if (this.recording)
            this.stopRecording();
        else if (this.playing)
            this.stopPlaying(this.samplePosition);
        this.status();
    }

    stopRecording() {
        this.recording = false;
        var length = this.chunks.reduce((sum, chunk) => sum + chunk.length, 0);
        if (length == 0)
            return;
        var samples = new Float32Array(length);
        var at = 0;
        for (var chunk of this.chunks) {
            samples.set(chunk, at);
            at += chunk.length;
        }
        var ids = [0, ...Object.keys(this.buffers), ...Object.keys(this.pending), ...this.clips.map(c => c.buffer)];
        var buffer = Math.max(...ids.map(Number)) + 1;
        var rate = this.context.sampleRate;
        this.pending[buffer] = samples;
        this.buffers[buffer] = this.context.createBuffer(1, length, rate);
        this.buffers[buffer].copyToChannel(samples, 0);
        // the server places the clip at samplePosition and answers with uploadState
        this.status({ uid: this.uid, buffer, start: Math.round(this.samplePosition), length, sampleRate: rate });
    }

    uploadState(val) {
        this.samplePosition = val.position;
        this.clips = val.clips;
        for (var clip of this.clips) {
            var samples = this.pending[clip.buffer];
            if (samples) {
                delete this.pending[clip.buffer];
                fetch('$PREFIX$' + this.uid + '.mp4?id=' + clip.buffer, { method: 'POST', body: samples.buffer });
            }
        }
        for (var { id, url } of val.buffers || [])
            if (!this.buffers[id])
                this.load(id, url);
        this.status();
    }

    async load(id, url) {
        var bytes = await (await fetch('$PREFIX$' + url)).arrayBuffer();
        this.buffers[id] = await this.context.decodeAudioData(bytes);
    }

    play(val) {
        if (!this.ready || this.recording)
            return;
        var rate = this.context.sampleRate;
        var from = val && val.position != null ? val.position * rate : this.samplePosition;
        this.stopPlaying(from);
        this.context.resume();
        this.playStart = this.context.currentTime;
        this.playFrom = from;
        this.sources = [];
        for (var clip of [...this.clips].sort((a, b) => a.start - b.start)) {
            var buffer = this.buffers[clip.buffer];
            if (!buffer || clip.end <= from)
                continue;
            var skip = Math.max(0, from - clip.start);
            var source = this.context.createBufferSource();
            source.buffer = buffer;
            source.connect(this.context.destination);
            source.start(this.playStart + (clip.start + skip - from) / rate, (clip.offset + skip) / rate, (clip.length - skip) / rate);
            this.sources.push(source);
        }
        this.playing = true;
        this.status();
    }

    stopPlaying(position) {
        for (var source of this.sources || [])
            source.stop();
        this.sources = [];
        this.playing = false;
        this.samplePosition = position;
    }

    seek(val) {
        if (!this.ready)
            return;
        var rate = this.context.sampleRate;
        var position = Math.min(this.totalLength, Math.max(0, this.samplePosition + val.position * rate));
        if (this.playing)
            this.play({ position: position / rate });
        else {
            this.samplePosition = position;
            this.status();
        }
    }

    destroy() {
        clearInterval(this.timer);
        if (this.ready) {
            this.stopPlaying(this.samplePosition);
            this.recording = false;
            this.stream.getTracks().forEach(track => track.stop());
            this.context.close();
        }
    }
}
