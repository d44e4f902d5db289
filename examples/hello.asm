; hello.asm - prints a greeting on the Commodore 64.
; Load with LOAD "HELLO",8 and start with RUN.

* = $0801
        .sysline 10, start      ; BASIC line "10 SYS <start>"

start:  ldx #0
loop:   lda message,x
        beq done
        jsr CHROUT              ; KERNAL: print the character in A
        inx
        bne loop
done:   rts

message:
        .text "hello, world!"
        .byte 13, 0
