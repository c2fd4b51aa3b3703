# Stand-in for the Python program that SA_Ped_Manager.exe starts, which is not in this repository:
# prints one line of JSON with the folder it runs in and the arguments it received.
import json
import os
import sys

print(json.dumps({"cwd": os.getcwd(), "args": sys.argv[1:]}))
