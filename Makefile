# Builds, tests and runs the Smile Store Service on Mono with its stand-ins (README.md).
PYTHON = /usr/bin/python3
RUN = $(CURDIR)/run
PROXY = http_proxy=http://127.0.0.1:18630
TESTBIN = $(CURDIR)/tests/SmileSvc.Tests/bin/Debug/net48

.PHONY: build standins test start stop

build:
	dotnet build src -c Release

standins:
	install -m 644 src/smile.ini /usr/share/smile.ini
	mkdir -p $(RUN)
	$(PYTHON) stubs/sqlserver.py 14330 $(RUN)/data src/Smile.sql > $(RUN)/sqlserver.log 2>&1 & echo $$! > $(RUN)/sqlserver.pid
	$(PYTHON) stubs/gorgeous.py 18630 $(RUN)/sms.txt stubs/postcodes.csv > $(RUN)/gorgeous.log 2>&1 & echo $$! > $(RUN)/gorgeous.pid
	$(PYTHON) -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox $(RUN)/Maildir > $(RUN)/smtp.log 2>&1 & echo $$! > $(RUN)/smtp.pid
	for port in 14330 18630 2525; do timeout 30 bash -c "until (echo > /dev/tcp/127.0.0.1/$$port) 2>/dev/null; do sleep 0.2; done"; done

test: standins
	mkdir -p '$(TESTBIN)/C:\'
	dotnet restore tests/SmileSvc.Tests
	$(PROXY) LD_LIBRARY_PATH=$(TESTBIN) dotnet test tests/SmileSvc.Tests; status=$$?; $(MAKE) stop; exit $$status

start: build
	mkdir -p '$(RUN)/C:\'
	$(PROXY) mono-service --no-daemon -d:$(RUN) -l:$(RUN)/smile.lock $(CURDIR)/src/bin/Release/net48/SmileSvc.exe

stop:
	if [ -f $(RUN)/smile.lock ]; then kill `cat $(RUN)/smile.lock`; fi
	for name in sqlserver gorgeous smtp; do if [ -f $(RUN)/$$name.pid ]; then kill `cat $(RUN)/$$name.pid`; rm $(RUN)/$$name.pid; fi; done
