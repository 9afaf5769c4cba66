#!/usr/bin/python3
"""Stand-in for a Modbus device (not a rebuilt one): pymodbus serves coils, discrete inputs,
holding and input registers from address 0 with the values given here, over TCP or RTU.
Reads past those values answer exception 2; writes from any master change them."""
import argparse
from pymodbus.server import StartTcpServer, StartSerialServer
from pymodbus.transaction import ModbusRtuFramer
from pymodbus.datastore import ModbusSequentialDataBlock, ModbusSlaveContext, ModbusServerContext

parser = argparse.ArgumentParser()
parser.add_argument("--tcp", metavar="HOST:PORT")
parser.add_argument("--rtu", metavar="SERIAL_PATH")
parser.add_argument("--baud", type=int, default=9600)
for table in ("co", "di", "hr", "ir"):
    parser.add_argument("--" + table, default="", help="comma-separated values from address 0")
args = parser.parse_args()


def block(text):
    return ModbusSequentialDataBlock(0, [int(v) for v in text.split(",") if v])


slave = ModbusSlaveContext(di=block(args.di), co=block(args.co), hr=block(args.hr), ir=block(args.ir),
                           zero_mode=True)
context = ModbusServerContext(slaves=slave, single=True)
if args.rtu:
    StartSerialServer(context=context, framer=ModbusRtuFramer, port=args.rtu, baudrate=args.baud)
else:
    host, port = args.tcp.rsplit(":", 1)
    StartTcpServer(context=context, address=(host, int(port)))
