#!/usr/bin/env python3
# SQL Server 的替身 (stand-in): SQL Server 在这里无法安装.
# 在 127.0.0.1 上用 SQL Server 的线路协议 (TDS 7.4) 回答 System.Data.SqlClient,
# 把每条 SQL 原样交给 SQLite 数据库文件执行. 只实现站点用到的部分:
# 预登录, 登录, SQL 批处理, sp_executesql 的 RPC 调用.
# 用法: sqlserver.py 数据库文件 建表脚本 端口
import datetime
import os
import socketserver
import sqlite3
import struct
import sys

PACKET_SIZE = 4096
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
DONE_COUNT = 0x10
DONE_ERROR = 0x02
DONE_ATTN = 0x20


def b_varchar(text):
	return struct.pack('<B', len(text)) + text.encode('utf-16-le')


def us_varchar(text):
	return struct.pack('<H', len(text)) + text.encode('utf-16-le')


def done_token(token, status, count):
	return struct.pack('<BHHQ', token, status, 0, count)


def error_token(message):
	body = struct.pack('<iBB', 50000, 1, 16) + us_varchar(message) + b_varchar('stand-in') + b_varchar('') + struct.pack('<i', 1)
	return struct.pack('<BH', 0xAA, len(body)) + body


def getdate():
	return datetime.datetime.now().isoformat(' ', 'milliseconds')


class Reader:
	"""按 TDS 的格式依次读取一个请求的内容"""

	def __init__(self, data):
		self.data = data
		self.pos = 0

	def take(self, count):
		value = self.data[self.pos:self.pos + count]
		self.pos += count
		return value

	def unpack(self, fmt):
		values = struct.unpack_from(fmt, self.data, self.pos)
		self.pos += struct.calcsize(fmt)
		return values[0] if len(values) == 1 else values

	def text(self, chars):
		return self.take(chars * 2).decode('utf-16-le')

	def skip_all_headers(self):
		self.pos += self.unpack('<I')

	def param_value(self):
		"""读取一个 RPC 参数的类型和值"""
		type_id = self.unpack('<B')
		if type_id == 0xE7:# NVARCHAR
			self.unpack('<H')
			self.take(5)
			length = self.unpack('<H')
			return None if length == 0xFFFF else self.text(length // 2)
		if type_id in (0x26, 0x68):# INTN, BITN
			self.unpack('<B')
			length = self.unpack('<B')
			return int.from_bytes(self.take(length), 'little', signed=True) if length else None
		raise ValueError('不支持的参数类型: 0x%02X' % type_id)


class Column:
	"""一个结果列的 TDS 类型, 取自表中声明的类型"""

	def __init__(self, name, declared):
		self.name = name
		declared = declared.lower()
		if declared == 'bit':
			self.kind, self.type_info = 'int', bytes([0x68, 1])
		elif 'int' in declared:
			self.kind, self.type_info = 'int', bytes([0x26, 8])
		elif 'date' in declared:
			self.kind, self.type_info = 'datetime', bytes([0x6F, 8])
		else:
			self.kind, self.type_info = 'text', bytes([0xE7]) + struct.pack('<H', 8000) + COLLATION

	def metadata(self):
		return struct.pack('<IH', 0, 0x0001) + self.type_info + b_varchar(self.name)

	def value(self, value):
		if value is None:
			return b'\xff\xff' if self.kind == 'text' else b'\x00'
		if self.kind == 'int':
			size = self.type_info[1]
			return struct.pack('<B', size) + int(value).to_bytes(size, 'little', signed=True)
		if self.kind == 'datetime':
			moment = datetime.datetime.fromisoformat(str(value))
			days = (moment.date() - datetime.date(1900, 1, 1)).days
			seconds = moment.hour * 3600 + moment.minute * 60 + moment.second + moment.microsecond / 1e6
			return struct.pack('<BiI', 8, days, round(seconds * 300))
		data = str(value).encode('utf-16-le')
		return struct.pack('<H', len(data)) + data


class Handler(socketserver.BaseRequestHandler):

	def setup(self):
		# sqlite3 的连接只属于一个线程: 每个客户端一个连接
		self.db = sqlite3.connect(self.server.db_path, isolation_level=None, timeout=10)
		self.db.create_function('getdate', 0, getdate)

	def finish(self):
		self.db.close()

	def receive(self, count):
		data = b''
		while len(data) < count:
			chunk = self.request.recv(count - len(data))
			if not chunk:
				raise ConnectionError()
			data += chunk
		return data

	def read_message(self):
		"""读取一个完整的请求, 它可能分成多个包"""
		payload = b''
		while True:
			packet_type, status, length = struct.unpack('>BBH', self.receive(8)[:4])
			payload += self.receive(length - 8)
			if status & 0x01:
				return packet_type, payload

	def send(self, payload, packet_type=0x04):
		step = PACKET_SIZE - 8
		for start in range(0, max(len(payload), 1), step):
			chunk = payload[start:start + step]
			status = 0x01 if start + step >= len(payload) else 0x00
			self.request.sendall(struct.pack('>BBHHBB', packet_type, status, len(chunk) + 8, 0, 1, 0) + chunk)

	def handle(self):
		try:
			while True:
				packet_type, payload = self.read_message()
				if packet_type == 0x12:
					self.send(self.prelogin())
				elif packet_type == 0x10:
					self.send(self.login())
				elif packet_type == 0x01:
					reader = Reader(payload)
					reader.skip_all_headers()
					self.send(self.execute(reader.text((len(payload) - reader.pos) // 2), {}, 0xFD))
				elif packet_type == 0x03:
					self.send(self.rpc(Reader(payload)))
				elif packet_type == 0x06:
					self.send(done_token(0xFD, DONE_ATTN, 0))
				else:
					self.send(error_token('不支持的请求类型: 0x%02X' % packet_type) + done_token(0xFD, DONE_ERROR, 0))
		except ConnectionError:
			pass

	def prelogin(self):
		# VERSION 和 ENCRYPTION(0x02: 不支持加密, 客户端不启动 TLS)
		return bytes([0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF]) + bytes([16, 0, 0, 0, 0, 0]) + bytes([0x02])

	def login(self):
		body = struct.pack('>BI', 1, 0x74000004) + b_varchar('SQL Server stand-in') + bytes([16, 0, 0, 0])
		loginack = struct.pack('<BH', 0xAD, len(body)) + body
		change = bytes([7, len(COLLATION)]) + COLLATION + bytes([0])
		envchange = struct.pack('<BH', 0xE3, len(change)) + change
		return loginack + envchange + done_token(0xFD, 0, 0)

	def rpc(self, reader):
		reader.skip_all_headers()
		try:
			name_length = reader.unpack('<H')
			procedure = reader.unpack('<H') if name_length == 0xFFFF else reader.text(name_length)
			if procedure != 10:
				raise ValueError('只支持 sp_executesql, 收到: %s' % procedure)
			reader.unpack('<H')
			values = []
			names = []
			while reader.pos < len(reader.data):
				names.append(reader.text(reader.unpack('<B')))
				reader.unpack('<B')
				values.append(reader.param_value())
		except (ValueError, struct.error) as ex:
			return error_token(str(ex)) + done_token(0xFE, DONE_ERROR, 0)
		# 前两个参数是语句和参数声明, 其余是 @名字 参数
		parameters = {name.lstrip('@'): value for name, value in zip(names[2:], values[2:])}
		return self.execute(values[0], parameters, 0xFE)

	def execute(self, sql, parameters, done):
		try:
			cursor = self.db.execute(sql, parameters)
			if cursor.description is None:
				count = cursor.rowcount
				return done_token(done, DONE_COUNT if count >= 0 else 0, max(count, 0))
			rows = cursor.fetchall()
		except sqlite3.Error as ex:
			return error_token(str(ex)) + done_token(done, DONE_ERROR, 0)
		types = self.declared_types()
		columns = [Column(item[0], types.get(item[0].lower(), 'nvarchar')) for item in cursor.description]
		result = struct.pack('<BH', 0x81, len(columns)) + b''.join(column.metadata() for column in columns)
		for row in rows:
			result += b'\xd1' + b''.join(column.value(value) for column, value in zip(columns, row))
		return result + done_token(done, DONE_COUNT, len(rows))

	def declared_types(self):
		"""SQLite 不给出每个值的声明类型: 从表结构中按列名读取"""
		types = {}
		for (table,) in self.db.execute("select name from sqlite_master where type='table'").fetchall():
			for column in self.db.execute('pragma table_info("%s")' % table):
				types[column[1].lower()] = column[2]
		return types


class Server(socketserver.ThreadingTCPServer):
	allow_reuse_address = True
	daemon_threads = True


def main():
	db_path, schema_path, port = sys.argv[1], sys.argv[2], int(sys.argv[3])
	if not os.path.exists(db_path):
		with open(schema_path, encoding='utf-8') as schema, sqlite3.connect(db_path) as db:
			db.executescript(schema.read())
	server = Server(('127.0.0.1', port), Handler)
	server.db_path = db_path
	server.serve_forever()


if __name__ == '__main__':
	main()
