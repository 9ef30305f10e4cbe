#!/usr/bin/env python3
# Stand-in for the mp4-hls packaging script, handing the work to ffmpeg: master.m3u8 and, for each
# input, a subfolder with a media playlist over one file. With --encryption-key the media is
# AES-128 encrypted (ffmpeg has no SAMPLE-AES) and the playlist's #EXT-X-KEY names
# --encryption-key-uri. Paths may come Windows-style, with \ as the separator.
import argparse
import os
import subprocess
import sys
import tempfile

parser = argparse.ArgumentParser()
parser.add_argument('-f', dest='force', action='store_true')
parser.add_argument('--output-dir', required=True)
parser.add_argument('--output-single-file', action='store_true')
parser.add_argument('--encryption-mode')
parser.add_argument('--hls-version', default='3')
parser.add_argument('--encryption-key')
parser.add_argument('--encryption-iv-mode')
parser.add_argument('--encryption-key-format')
parser.add_argument('--encryption-key-uri', default='key.bin')
parser.add_argument('inputs', nargs='+')
args = parser.parse_args()

output = args.output_dir.replace('\\', '/')
if os.path.exists(output) and not args.force:
    sys.exit('output directory %s exists, use -f to overwrite' % output)

with tempfile.TemporaryDirectory() as keys:
    encryption = []
    if args.encryption_key:
        key_file, key_info = os.path.join(keys, 'key'), os.path.join(keys, 'keyinfo')
        with open(key_file, 'wb') as f:
            f.write(bytes.fromhex(args.encryption_key))
        with open(key_info, 'w') as f:
            f.write('%s\n%s\n' % (args.encryption_key_uri, key_file))
        encryption = ['-hls_key_info_file', key_info]
    master = '#EXTM3U\n#EXT-X-VERSION:%s\n' % args.hls_version
    for number, source in enumerate(args.inputs, 1):
        source = source.replace('\\', '/')
        folder = 'media-%d' % number
        os.makedirs(os.path.join(output, folder), exist_ok=True)
        flags = ['-hls_flags', 'single_file'] if args.output_single_file else []
        subprocess.run(['ffmpeg', '-nostdin', '-y', '-loglevel', 'error', '-i', source, '-map', '0:v?', '-map', '0:a?',
                        '-c', 'copy', '-f', 'hls', '-hls_playlist_type', 'vod'] + flags + encryption
                       + [os.path.join(output, folder, 'stream.m3u8')], check=True)
        leftover = os.path.join(output, folder, 'stream.ts.tmp')  # ffmpeg keeps a copy when it encrypts one file
        if os.path.exists(leftover):
            os.remove(leftover)
        bandwidth = subprocess.run(['ffprobe', '-v', 'error', '-show_entries', 'format=bit_rate', '-of', 'csv=p=0', source],
                                   capture_output=True, text=True, check=True).stdout.strip()
        master += '#EXT-X-STREAM-INF:BANDWIDTH=%s\n%s/stream.m3u8\n' % (bandwidth, folder)
with open(os.path.join(output, 'master.m3u8'), 'w') as f:
    f.write(master)
