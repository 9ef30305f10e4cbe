#!/usr/bin/env python3
# Stand-in for the mp4-dash packaging script, handing the work to ffmpeg: it writes each input's
# video and audio tracks as files of their own, CENC-encrypted with --encryption-key=KID:KEY, and
# one stream.mpd that lists them with the Widevine and PlayReady ContentProtection it is given.
# Paths may come Windows-style, with \ as the separator.
import argparse
import json
import os
import subprocess
import sys
from xml.sax.saxutils import escape

parser = argparse.ArgumentParser()
parser.add_argument('-o', dest='output', default='output')
parser.add_argument('-f', dest='force', action='store_true')
parser.add_argument('--profile')
parser.add_argument('--encryption-args')
parser.add_argument('--encryption-key')
parser.add_argument('--widevine', action='store_true')
parser.add_argument('--widevine-header')
parser.add_argument('--playready', action='store_true')
parser.add_argument('--playready-header')
parser.add_argument('inputs', nargs='+')
args = parser.parse_args()

output = args.output.replace('\\', '/')
if os.path.exists(output) and not args.force:
    sys.exit('output directory %s exists, use -f to overwrite' % output)
os.makedirs(output, exist_ok=True)

protection = ''
encryption = []
if args.encryption_key:
    kid, key = args.encryption_key.split(':')
    encryption = ['-encryption_scheme', 'cenc-aes-ctr', '-encryption_key', key, '-encryption_kid', kid]
    uuid = '-'.join((kid[:8], kid[8:12], kid[12:16], kid[16:20], kid[20:]))
    protection = ('<ContentProtection schemeIdUri="urn:mpeg:dash:mp4protection:2011" value="cenc" '
                  'cenc:default_KID="%s"/>' % uuid)
    if args.widevine_header:
        protection += ('<ContentProtection schemeIdUri="urn:uuid:edef8ba9-79d6-4ace-a3c8-27dcd51d21ed">'
                       '<cenc:pssh>%s</cenc:pssh></ContentProtection>' % escape(args.widevine_header.lstrip('#')))
    if args.playready_header:
        fields = dict(field.split(':', 1) for field in args.playready_header.split('#') if ':' in field)
        protection += ('<ContentProtection schemeIdUri="urn:uuid:9a04f079-9840-4286-ab92-e65be0885f95">'
                       '<dashif:laurl>%s</dashif:laurl></ContentProtection>' % escape(fields.get('LA_URL', '')))

tracks = {'video': [], 'audio': []}
duration = 0.0
for number, source in enumerate(args.inputs, 1):
    source = source.replace('\\', '/')
    info = json.loads(subprocess.run(
        ['ffprobe', '-v', 'error', '-show_streams', '-show_format', '-of', 'json', source],
        capture_output=True, text=True, check=True).stdout)
    duration = max(duration, float(info['format'].get('duration', 0)))
    for kind in tracks:
        stream = next((s for s in info['streams'] if s['codec_type'] == kind), None)
        if stream is None:
            continue
        name = '%s-%d.mp4' % (kind, number)
        subprocess.run(['ffmpeg', '-nostdin', '-y', '-loglevel', 'error', '-i', source, '-map', '0:%d' % stream['index'],
                        '-c', 'copy', '-movflags', 'frag_keyframe+empty_moov+default_base_moof']
                       + encryption + [os.path.join(output, name)], check=True)
        size = ' width="%s" height="%s"' % (stream['width'], stream['height']) if kind == 'video' else ''
        tracks[kind].append('<Representation id="%s" codecs="%s" bandwidth="%s"%s><BaseURL>%s</BaseURL></Representation>'
                            % (name[:-4], stream['codec_tag_string'], stream.get('bit_rate') or info['format']['bit_rate'], size, name))

sets = ''.join('<AdaptationSet mimeType="%s/mp4">%s%s</AdaptationSet>\n' % (kind, protection, ''.join(reps))
               for kind, reps in tracks.items() if reps)
with open(os.path.join(output, 'stream.mpd'), 'w') as mpd:
    mpd.write('<?xml version="1.0" encoding="utf-8"?>\n'
              '<MPD xmlns="urn:mpeg:dash:schema:mpd:2011" xmlns:cenc="urn:mpeg:cenc:2013" xmlns:dashif="https://dashif.org/" '
              'profiles="urn:mpeg:dash:profile:isoff-on-demand:2011" type="static" minBufferTime="PT2S" '
              'mediaPresentationDuration="PT%.3fS">\n<Period>\n%s</Period>\n</MPD>\n' % (duration, sets))
