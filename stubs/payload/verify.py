"""Stand-in for the Connect package's runtime check (verify.py in the payload).

Checks that the bundled runtime is complete for the package: the Python version, and every standard
module that the package's scripts beside this file import. Prints what is missing; exits 0 when the
runtime is complete, 1 otherwise.
"""
import ast
import importlib.util
import os
import sys

here = os.path.dirname(os.path.abspath(__file__))
missing = [] if sys.version_info >= (3, 8) else ["Python 3.8 or newer (found %d.%d)" % sys.version_info[:2]]
modules = set()
for name in sorted(os.listdir(here)):
    if name.endswith(".py"):
        with open(os.path.join(here, name), encoding="utf-8") as source:
            tree = ast.parse(source.read(), name)
        for node in ast.walk(tree):
            if isinstance(node, ast.Import):
                modules.update(alias.name.split(".")[0] for alias in node.names)
            elif isinstance(node, ast.ImportFrom) and node.level == 0:
                modules.add(node.module.split(".")[0])
missing += ["module " + module for module in sorted(modules) if importlib.util.find_spec(module) is None]
for item in missing:
    print("MISSING: " + item)
print("Runtime incomplete" if missing else "Runtime complete: Python %d.%d, %d modules" % (sys.version_info[:2] + (len(modules),)))
sys.exit(1 if missing else 0)
