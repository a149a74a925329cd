/* What a compiler would emit for a small C program: it includes the runtime that
   `dotnet run --project example -- c WIDTH HEIGHT example/graphics.c` writes. */
#include "graphics.c"

int main(int argc, char **argv) {
    const char *bmp = argc > 1 ? argv[1] : "";
    const char *png = argc > 2 ? argv[2] : "";
    printf("rb_graphics_init: %d\n", rb_graphics_init());
    int width = rb_graphics_width(), height = rb_graphics_height();
    printf("width: %d, height: %d\n", width, height);
    rb_graphics_clear(1);
    rb_graphics_set_palette(200, 255, 128, 0);
    for (int x = 0; x < width; x += 4) rb_graphics_pixel(x, 2, 15);
    rb_graphics_line(0, 0, width - 1, height - 1, 14);
    rb_graphics_line(0, height - 1, width - 1, 0, 12);
    rb_graphics_set_origin(width / 2, height / 2);
    printf("origin: %d, %d\n", rb_graphics_origin_x(), rb_graphics_origin_y());
    rb_graphics_line(-20, -20, 20, -20, 200);
    rb_graphics_line(20, -20, 0, 20, 200);
    rb_graphics_line(0, 20, -20, -20, 200);
    printf("rb_graphics_draw_bmp: %d\n", rb_graphics_draw_bmp(bmp, 30, 10));
    rb_graphics_present();
    printf("rb_graphics_save_png: %d\n", rb_graphics_save_png(png));
    fflush(stdout);
    rb_graphics_wait();
    rb_graphics_close();
    return 0;
}
