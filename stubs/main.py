# Stand-in for the SubVision AI Python app, which is not in this repository: it records in its
# folder (the app folder) that it ran.
import datetime
import os
import sys

here = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(here, "main_ran.txt"), "a", encoding="utf-8") as f:
    f.write(datetime.datetime.now().isoformat() + " " + sys.executable + "\n")
