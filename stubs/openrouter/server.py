#!/usr/bin/env python3
"""Stand-in for OpenRouter's API on 127.0.0.1, for running and testing openRouterGUI here.

Point the program at it with OPENROUTER_BASE_URL=http://127.0.0.1:PORT/api/v1.
Every answer is computed from the request and from this server's own state:
  GET  /key               per-key usage from the chats answered so far (API key)
  GET  /credits           account credits and usage (Management key)
  GET  /models            models.json beside this file, read at every request
  POST /chat/completions  a reply built from the request; its cost is added to the usage
Cost: words count as tokens, times the model's per-token prices. With --state the
chats' costs are kept in that file, so the usage outlives one run, as an account's does.
"""
import argparse
import datetime
import json
import os
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MODELS_FILE = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'models.json')
PREFIX = '/api/v1'


def load_models():
    with open(MODELS_FILE, encoding='utf-8') as f:
        return json.load(f)


def price(model, part):
    try:
        return float(model.get('pricing', {}).get(part, ''))
    except ValueError:
        return 0.0


def words(text):
    return len(str(text).split())


class State:
    def __init__(self, args):
        self.args = args
        self.lock = threading.Lock()
        self.costs = []  # (time in UTC, cost in dollars) of every chat answered
        if args.state and os.path.exists(args.state):
            with open(args.state, encoding='utf-8') as f:
                self.costs = [(datetime.datetime.fromisoformat(t), c) for t, c in json.load(f)]

    def add(self, cost):
        with self.lock:
            self.costs.append((datetime.datetime.now(datetime.timezone.utc), cost))
            if self.args.state:
                with open(self.args.state, 'w', encoding='utf-8') as f:
                    json.dump([(t.isoformat(), c) for t, c in self.costs], f)

    def usage(self):
        now = datetime.datetime.now(datetime.timezone.utc)
        day = now.replace(hour=0, minute=0, second=0, microsecond=0)
        month = day.replace(day=1)
        week = now - datetime.timedelta(days=7)
        with self.lock:
            costs = list(self.costs)
        return {
            'usage': sum(c for _, c in costs),
            'usage_daily': sum(c for t, c in costs if t >= day),
            'usage_weekly': sum(c for t, c in costs if t >= week),
            'usage_monthly': sum(c for t, c in costs if t >= month),
        }


class Handler(BaseHTTPRequestHandler):
    state = None

    def log_message(self, fmt, *args):
        pass

    def reply(self, code, doc):
        body = json.dumps(doc).encode('utf-8')
        self.send_response(code)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def error(self, code, message):
        self.reply(code, {'error': {'code': code, 'message': message}})

    def bearer(self):
        auth = self.headers.get('Authorization', '')
        return auth[7:] if auth.startswith('Bearer ') else ''

    def path_only(self):
        path = self.path.split('?', 1)[0]
        return path[len(PREFIX):] if path.startswith(PREFIX) else None

    def do_GET(self):
        args = self.state.args
        path = self.path_only()
        if path == '/key':
            if self.bearer() != args.api_key:
                return self.error(401, 'No auth credentials found')
            data = self.state.usage()
            data['limit'] = args.limit
            data['limit_remaining'] = None if args.limit is None else args.limit - data['usage']
            return self.reply(200, {'data': data})
        if path == '/credits':
            if self.bearer() != args.management_key:
                return self.error(401, 'Invalid management key')
            return self.reply(200, {'data': {'total_credits': args.credits,
                                             'total_usage': self.state.usage()['usage']}})
        if path == '/models':
            return self.reply(200, {'data': load_models()})
        self.error(404, 'Not found')

    def do_POST(self):
        if self.path_only() != '/chat/completions':
            return self.error(404, 'Not found')
        if self.bearer() != self.state.args.api_key:
            return self.error(401, 'No auth credentials found')
        length = int(self.headers.get('Content-Length') or 0)
        try:
            request = json.loads(self.rfile.read(length).decode('utf-8'))
        except ValueError as e:
            return self.error(400, 'invalid JSON body: ' + str(e))
        model_id = request.get('model', '')
        model = next((m for m in load_models() if m.get('id') == model_id), None)
        if model is None:
            return self.error(400, model_id + ' is not a valid model ID')
        messages = request.get('messages', [])
        system = [m.get('content', '') for m in messages if m.get('role') == 'system']
        users = [m.get('content', '') for m in messages if m.get('role') == 'user']
        lines = ['model: ' + model_id, 'messages: ' + str(len(messages))]
        if system:
            lines.append('system: ' + system[0])
        lines.append('last user message: ' + (users[-1] if users else ''))
        content = '\n'.join(lines)
        prompt_tokens = sum(words(m.get('content', '')) for m in messages)
        completion_tokens = words(content)
        cost = prompt_tokens * price(model, 'prompt') + completion_tokens * price(model, 'completion')
        self.state.add(cost)
        self.reply(200, {
            'id': 'gen-%d' % len(self.state.costs),
            'model': model_id,
            'choices': [{'index': 0, 'finish_reason': 'stop',
                         'message': {'role': 'assistant', 'content': content}}],
            'usage': {'prompt_tokens': prompt_tokens, 'completion_tokens': completion_tokens,
                      'total_tokens': prompt_tokens + completion_tokens, 'cost': cost},
        })


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument('--port', type=int, required=True)
    p.add_argument('--api-key', required=True)
    p.add_argument('--management-key', required=True)
    p.add_argument('--credits', type=float, required=True, help='the account\'s total credits in dollars')
    p.add_argument('--limit', type=float, default=None, help='a spending limit on the API key in dollars')
    p.add_argument('--state', help='a file that keeps the chats\' costs between runs')
    args = p.parse_args()
    Handler.state = State(args)
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    server.daemon_threads = True
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
