# Stand-ins' environment for running the project's code under Mono on Linux: source it.
export STUBS_BIN="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/bin"
export PATH="$STUBS_BIN:$PATH"
export LD_LIBRARY_PATH="$STUBS_BIN${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export LD_PRELOAD="$STUBS_BIN/libkernel32.so${LD_PRELOAD:+:$LD_PRELOAD}"
export MONO_IOMAP=all
