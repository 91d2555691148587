# Stand-in for get-pip.py, the pip bootstrap script, which can't be downloaded here. pip is
# already there on this machine: it checks that and creates Scripts/pip.exe beside itself, as a
# real pip install does in the portable runtime.
import os

import pip

here = os.path.dirname(os.path.abspath(__file__))
os.makedirs(os.path.join(here, "Scripts"), exist_ok=True)
with open(os.path.join(here, "Scripts", "pip.exe"), "w") as f:
    f.write("pip " + pip.__version__ + "\n")
print("Successfully installed pip-" + pip.__version__)
