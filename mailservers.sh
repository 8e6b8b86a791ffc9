#!/bin/bash
# Starts the local mail servers that the tests and the example use: Debian's postfix (SMTP, port 25)
# and dovecot (POP3, port 110) on loopback, with the mailbox user beebox, password beebox-pass.
# Installs them if missing; running it twice does no harm.
set -e
if ! command -v postfix >/dev/null || ! command -v dovecot >/dev/null; then
  echo "postfix postfix/main_mailer_type select Local only" | debconf-set-selections
  echo "postfix postfix/mailname string localhost" | debconf-set-selections
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q postfix dovecot-pop3d
fi
id beebox >/dev/null 2>&1 || useradd -m beebox
echo beebox:beebox-pass | chpasswd
postconf -e inet_interfaces=loopback-only inet_protocols=ipv4 smtpd_tls_security_level=none \
  smtpd_sasl_auth_enable=yes smtpd_sasl_type=dovecot smtpd_sasl_path=private/auth
cat > /etc/dovecot/beebox.conf <<'CONF'
protocols = pop3
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
mail_location = mbox:~/mail:INBOX=/var/mail/%u
mail_privileged_group = mail
passdb {
  driver = pam
}
userdb {
  driver = passwd
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    mode = 0666
  }
}
CONF
pidof dovecot >/dev/null && dovecot -c /etc/dovecot/beebox.conf reload || dovecot -c /etc/dovecot/beebox.conf
postfix status >/dev/null 2>&1 && postfix reload || postfix start
